using NationalInstruments.SystemLink.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    /// <summary>
    /// Stores logger metadata in CallContext, so each logical call flow carries its own dictionary.
    /// </summary>
    public class CallContextLoggerMetadataStore : ILoggerMetadataStore
    {
        private const string LoggerMetadataCallContextKey = "skyline.logger.metadata";

        public IReadOnlyDictionary<string, object> Get()
        {
            return Metadata;
        }

        public void Set(string key, object value)
        {
            // Copied on write, so a value set in one call flow never reaches a flow that shares
            // the dictionary it started with.
            var metadata = new ConcurrentDictionary<string, object>(Metadata);
            metadata[key] = value;
            CallContext.LogicalSetData(LoggerMetadataCallContextKey, metadata);
        }

        /// <summary>
        /// Created on first access and stored back in the logical CallContext, which flows across
        /// awaits; later reads in the same flow get the same dictionary.
        /// </summary>
        private ConcurrentDictionary<string, object> Metadata
        {
            get
            {
                var metadata = CallContext.LogicalGetData(LoggerMetadataCallContextKey) as ConcurrentDictionary<string, object>;
                if (metadata == null)
                {
                    metadata = new ConcurrentDictionary<string, object>();
                    CallContext.LogicalSetData(LoggerMetadataCallContextKey, metadata);
                }

                return metadata;
            }
        }
    }
}
