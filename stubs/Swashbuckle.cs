// Stand-in for Swashbuckle, which is not served here: EnableSwagger serves swagger/docs/{version},
// a Swagger 2.0 document built from Web API's ApiExplorer with the configured info and each
// action's SwaggerResponse attributes, and EnableSwaggerUi serves swagger/ui/index, a plain page
// that links to it. XML comments are not read.
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Description;

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        /// <summary>
        /// Swashbuckle's attribute makes description and type optional and has an int status-code
        /// overload; this stub requires all three.
        /// </summary>
        public SwaggerResponseAttribute(HttpStatusCode statusCode, string description, Type type)
        {
            StatusCode = statusCode;
            Description = description;
            Type = type;
        }

        public HttpStatusCode StatusCode { get; }

        public string Description { get; }

        public Type Type { get; }
    }
}

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure(docsConfig);
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new ResponseHandler(request => Json(BuildDocument(config, docsConfig, request))));
            return new SwaggerEnabledConfiguration(config, docsConfig);
        }

        private static HttpResponseMessage Json(JObject document)
        {
            return new HttpResponseMessage { Content = new StringContent(document.ToString(), Encoding.UTF8, "application/json") };
        }

        private static JObject BuildDocument(HttpConfiguration config, SwaggerDocsConfig docsConfig, HttpRequestMessage request)
        {
            var paths = new JObject();
            foreach (var api in config.Services.GetApiExplorer().ApiDescriptions)
            {
                var path = "/" + api.RelativePath.Split('?')[0];
                var pathItem = paths[path] as JObject ?? new JObject();
                paths[path] = pathItem;

                var responses = new JObject();
                foreach (var response in api.ActionDescriptor.GetCustomAttributes<SwaggerResponseAttribute>())
                {
                    responses[((int)response.StatusCode).ToString()] = new JObject
                    {
                        ["description"] = response.Description,
                        ["schema"] = Schema(response.Type)
                    };
                }

                if (!responses.HasValues)
                {
                    responses["200"] = new JObject { ["description"] = "OK" };
                }

                // Only body parameters are written, while Swashbuckle also documents route and
                // query parameters.
                var parameters = api.ParameterDescriptions
                    .Where(p => p.Source == ApiParameterSource.FromBody)
                    .Select(p => new JObject
                    {
                        ["in"] = "body",
                        ["name"] = p.Name,
                        ["required"] = true,
                        ["schema"] = Schema(p.ParameterDescriptor.ParameterType)
                    });
                // Swashbuckle takes consumes and produces from the configured formatters; this
                // stub always names JSON.
                pathItem[api.HttpMethod.Method.ToLowerInvariant()] = new JObject
                {
                    ["operationId"] = $"{api.ActionDescriptor.ControllerDescriptor.ControllerName}_{api.ActionDescriptor.ActionName}",
                    ["consumes"] = new JArray("application/json"),
                    ["produces"] = new JArray("application/json"),
                    ["parameters"] = new JArray(parameters),
                    ["responses"] = responses
                };
            }

            // Swashbuckle's document also carries basePath, schemes and definitions, which this
            // one leaves out.
            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = docsConfig.Info,
                ["host"] = request.RequestUri.Authority,
                ["paths"] = paths
            };
        }

        private static JObject Schema(Type type)
        {
            // Swashbuckle describes a type's properties and refers to shared definitions; this
            // stub gives only an object with the type's name as title.
            return new JObject { ["type"] = "object", ["title"] = type.Name };
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _config;
        private readonly SwaggerDocsConfig _docsConfig;

        public SwaggerEnabledConfiguration(HttpConfiguration config, SwaggerDocsConfig docsConfig)
        {
            _config = config;
            _docsConfig = docsConfig;
        }

        public void EnableSwaggerUi()
        {
            var page = $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(_docsConfig.Info.Value<string>("title"))}</title></head>"
                + $"<body><a href=\"../docs/{_docsConfig.Info.Value<string>("version")}\">Swagger document</a></body></html>";
            _config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null,
                new ResponseHandler(request => new HttpResponseMessage { Content = new StringContent(page, Encoding.UTF8, "text/html") }));
        }
    }

    public class SwaggerDocsConfig
    {
        internal JObject Info { get; } = new JObject();

        public InfoBuilder SingleApiVersion(string version, string title)
        {
            Info["version"] = version;
            Info["title"] = title;
            return new InfoBuilder(Info);
        }

        public void IncludeXmlComments(string xmlCommentsPath)
        {
        }
    }

    public class InfoBuilder
    {
        private readonly JObject _info;

        internal InfoBuilder(JObject info)
        {
            _info = info;
        }

        public InfoBuilder Description(string description)
        {
            _info["description"] = description;
            return this;
        }

        public InfoBuilder Contact(Action<ContactBuilder> contact)
        {
            var contactInfo = new JObject();
            contact(new ContactBuilder(contactInfo));
            _info["contact"] = contactInfo;
            return this;
        }
    }

    public class ContactBuilder
    {
        private readonly JObject _contact;

        internal ContactBuilder(JObject contact)
        {
            _contact = contact;
        }

        public ContactBuilder Name(string name) => Set("name", name);

        public ContactBuilder Url(string url) => Set("url", url);

        public ContactBuilder Email(string email) => Set("email", email);

        private ContactBuilder Set(string key, string value)
        {
            _contact[key] = value;
            return this;
        }
    }
}
