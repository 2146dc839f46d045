// Stand-in for the logging library (NationalInstruments.SystemLink.Logging), which is not served
// here: writes levelled lines, with the metadata store's values, to the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    public interface ILoggerMetadataStore
    {
        IReadOnlyDictionary<string, object> Get();

        void Set(string key, object value);
    }

    public interface ILogger
    {
        void LogInfo(string message);

        void LogError(string message);

        void LogMetric(string name, double value);

        void AddMetadata(string key, object value);
    }

    public class LoggerOptions
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public ILoggerMetadataStore MetadataStore { get; set; }
    }

    public class LoggerOptionsBuilder
    {
        private readonly LoggerOptions _options = new LoggerOptions();

        public LoggerOptionsBuilder WithLogLevel(LogLevel logLevel)
        {
            _options.LogLevel = logLevel;
            return this;
        }

        public LoggerOptionsBuilder WithMetadataStore(ILoggerMetadataStore metadataStore)
        {
            _options.MetadataStore = metadataStore;
            return this;
        }

        public LoggerOptions Build()
        {
            return _options;
        }
    }

    public class Logger : ILogger
    {
        private readonly LoggerOptions _options;

        public Logger(LoggerOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public void LogInfo(string message) => Write(LogLevel.Info, message);

        public void LogError(string message) => Write(LogLevel.Error, message);

        public void LogMetric(string name, double value) => Write(LogLevel.Debug, $"metric {name}={value}");

        /// <summary>
        /// Without a metadata store there is nowhere to keep the value, and it is dropped.
        /// </summary>
        public void AddMetadata(string key, object value) => _options.MetadataStore?.Set(key, value);

        private void Write(LogLevel level, string message)
        {
            if (level < _options.LogLevel)
            {
                return;
            }

            var metadata = _options.MetadataStore?.Get() ?? new Dictionary<string, object>();
            Console.WriteLine($"{DateTime.UtcNow:o} [{level}] {message}{string.Concat(metadata.Select(m => $" {m.Key}={m.Value}"))}");
        }
    }
}

namespace NationalInstruments.SystemLink.Logging.Handler
{
    /// <summary>
    /// Gives each request an id in the log metadata.
    /// </summary>
    public class RequestIdLoggingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public RequestIdLoggingHandler(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _logger.AddMetadata("requestId", Guid.NewGuid().ToString("N"));
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Logs each request that the service answers, and its outcome.
    /// </summary>
    public class RequestLoggingHandler : DelegatingHandler
    {
        private readonly string _prefix;
        private readonly ILogger _logger;

        public RequestLoggingHandler(ILogger logger) : this(string.Empty, logger)
        {
        }

        protected RequestLoggingHandler(string prefix, ILogger logger)
        {
            _prefix = prefix;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                _logger.LogInfo($"{_prefix}{request.Method} {request.RequestUri} -> {(int)response.StatusCode} in {stopwatch.ElapsedMilliseconds} ms");
                return response;
            }
            catch (Exception e)
            {
                _logger.LogError($"{_prefix}{request.Method} {request.RequestUri} failed after {stopwatch.ElapsedMilliseconds} ms: {e.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Logs each call that an HttpClient makes to the named service, and its outcome.
    /// </summary>
    public class HttpClientLoggingHandler : RequestLoggingHandler
    {
        public HttpClientLoggingHandler(string name, ILogger logger, HttpMessageHandler innerHandler)
            : base($"{name}: ", logger)
        {
            InnerHandler = innerHandler;
        }
    }
}
