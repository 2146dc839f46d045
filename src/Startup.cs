/*
 * Builds the Web API pipeline that the OWIN host runs. It sets up a Unity container with shared
 * settings, logger and component cache, then adds routes, a background archiver job, request
 * message handlers, exception logging, Swagger docs and a JSON-only formatter. Configuration is
 * the entry point. ConfigureWebApi calls the other helpers in order and hands back the finished
 * HttpConfiguration.
 */
using FluentValidation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using NationalInstruments.LicenseService.WebApi.AppServices;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using NationalInstruments.LicenseService.WebApi.Services;
using NationalInstruments.LicenseService.WebApi.Validators;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemLink.Logging.Handler;
using Owin;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using Unity;
using Unity.Lifetime;
using Swashbuckle.Application;

namespace NationalInstruments.LicenseService.WebApi
{
    public class Startup
    {
        private const string UserServicesName = "security";

        public void Configuration(IAppBuilder app)
        {
            var config = ConfigureWebApi();
            app.UseWebApi(config);
        }

        private static HttpConfiguration ConfigureWebApi()
        {
            // Creates its own settings provider rather than sharing the one Program created. This
            // instance is registered in the container and captured by the factories below.
            var settingsProvider = SettingsProviderFactory.Create();
            var loggerOptions = new LoggerOptionsBuilder()
                .WithLogLevel(settingsProvider.LogLevel)
                .WithMetadataStore(new CallContextLoggerMetadataStore())
                .Build();
            var logger = new Logger(loggerOptions);
            var componentsCache = new ComponentsCache();
            // The ILogger and IComponentsCache factories return the captured instances, so every
            // resolve gets the same object. Registrations with HierarchicalLifetimeManager give
            // one instance per container and per child container. The user services factory
            // ignores the container and uses the captured settings and logger.
            var container = new UnityContainer()
                .RegisterInstance(settingsProvider)
                .RegisterFactory<ILogger>((c) => logger)
                .RegisterFactory<IComponentsCache>((c) => componentsCache)
                .RegisterType<ILicenseFacade, LicenseFacade>(new HierarchicalLifetimeManager())
                .RegisterFactory<ILicenseClient>((c) => new MetricLicenseClientDecorator(new NILicenseManagerClient(), c.Resolve<ILogger>()), lifetimeManager: new HierarchicalLifetimeManager())
                .RegisterFactory<IUserServicesClient>((c) => CreateUserServicesClient(settingsProvider, logger), lifetimeManager: new HierarchicalLifetimeManager());
            var config = new HttpConfiguration();
            // In the Fake environment SetupFakes throws, so configuration stops here before
            // routes, handlers or background jobs exist.
            if (settingsProvider.Environment == SystemLinkEnvironment.Fake)
            {
                SetupFakes(config, container);
            }
            SetupRoutes(config.Routes);
            // Starts the archiver job while configuration is still being built, resolving its
            // dependencies straight from the container.
            SetupBackgroundServices(container);
            config.DependencyResolver = new UnityResolver(container);
            // On the way in, Web API runs message handlers in the order they were added. The
            // request id handler is outermost, followed by request logging and then API key
            // handling, with error handling closest to the controllers.
            config.MessageHandlers.Add(new RequestIdLoggingHandler(logger));
            config.MessageHandlers.Add(new RequestLoggingHandler(logger));
            // Resolved once from the root container, so this handler keeps that single client for
            // the life of the server.
            config.MessageHandlers.Add(new NIApiKeyMessageHandler(container.Resolve<IUserServicesClient>(), logger));
            config.MessageHandlers.Add(new ErrorMessageHandler());
            config.Filters.Add(new UnhandledExceptionFilterAttribute(logger));
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new UnhandledExceptionLogger(logger));

            config.EnableSwagger(swaggerConfig =>
            {
                swaggerConfig
                    .SingleApiVersion("v1", "License Service Web Service")
                    .Description("License Service HTTP API")
                    .Contact(c =>
                        c.Name("Vendor")
                        .Url("https://www.vendor.example/")
                        .Email("support@vendor.example"));

                // Both XML documentation files are looked up by assembly name in the application
                // base directory. One belongs to this assembly and one to the assembly holding the
                // model types.
                var webApiCommentsFile = GetWebApiCommentsFileName();
                var componentsCommentsFile = GetModelsCommentsFileName();
                swaggerConfig.IncludeXmlComments(webApiCommentsFile);
                swaggerConfig.IncludeXmlComments(componentsCommentsFile);
            }).EnableSwaggerUi();

            SetupFormatters(config.Formatters);
            return config;
        }

        private static void SetupBackgroundServices(IUnityContainer container)
        {
            // 30 minutes is 1,800,000 milliseconds, passed to the scheduler as a double.
            var interval = TimeSpan.FromMinutes(30).TotalMilliseconds;
            var logger = container.Resolve<ILogger>();
            var workspaceArchiver = container.Resolve<WorkspaceArchiver>();
            var jobScheduler = new JobScheduler(interval, logger);
            jobScheduler.Start(workspaceArchiver);
        }

        private static UserServicesClient CreateUserServicesClient(ISettingsProvider settingsProvider, ILogger logger)
        {
            var userServicesHttpClient = new HttpClient(
                new HttpClientLoggingHandler(UserServicesName, logger, new HttpClientHandler()));
            return new UserServicesClient(settingsProvider.UserServicesUri, userServicesHttpClient, logger);
        }

        private static string GetWebApiCommentsFileName()
        {
            var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.XML";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xmlFile);
        }

        private static string GetCommentsFileName(Assembly assembly)
        {
            var xmlFile = $"{assembly.GetName().Name}.XML";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xmlFile);
        }

        private static string GetModelsCommentsFileName()
        {
            // ComponentStatus is used only to locate the models assembly.
            return GetCommentsFileName(typeof(Model.ComponentStatus).Assembly);
        }

        /// <summary>
        /// Routes are matched in the order added, so the catch-all nilicense/{*uri} must stay last
        /// or it would take requests meant for the API and root routes. For example,
        /// nilicense/v1/x/y matches DefaultApi first, with controller x and action y.
        /// </summary>
        private static void SetupRoutes(HttpRouteCollection routes)
        {
            // Map Attribute-based API controllers
            routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "nilicense/v1/{controller}/{action}");

            // Root endpoint
            routes.MapHttpRoute(
                name: "RootEndpoint", 
                routeTemplate: "nilicense/", 
                defaults: new { controller = "RootEndpoint", action = "RootEndpoint" });

            // Not Found - This needs to be the last endpoint in the list.
            routes.MapHttpRoute(
                name: "ResourceNotFound",
                routeTemplate: "nilicense/{*uri}",
                defaults: new { Base = RouteParameter.Optional });
        }

        /// <summary>
        /// Leaves a single JSON formatter, so responses are JSON whatever the Accept header asks
        /// for. Properties are camelCased, so ComponentName becomes componentName. Null properties
        /// are omitted and enums are written as their names.
        /// </summary>
        private static void SetupFormatters(MediaTypeFormatterCollection formatters)
        {
            // Configure JSON to camelCase on serialization.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
            settings.Converters.Add(new StringEnumConverter());
            var jsonFormatter = new JsonMediaTypeFormatter
            {
                SerializerSettings = settings
            };

            // Removed the default html formatter because Swashbuckle isn't
            // playing well with the default formatter when returning 500-class errors.
            formatters.Clear();
            formatters.Add(jsonFormatter);
        }

        private static void SetupFakes(HttpConfiguration config, IUnityContainer container)
        {
            throw new InvalidOperationException("Fake mode is only allowed in Debug Build");
        }
    }
}
