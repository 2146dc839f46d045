using Newtonsoft.Json;
using System;
using System.Web.Http;

namespace NationalInstruments.LicenseService.WebApi.Controllers
{
    // This endpoint controls the initial state of Skyline discovery and is always accessed unauthenticated
    // Any breaking change to this endpoint will break all applications that use the Skyline SDKs
    // Note that this endpoint uses lowercase entity names per the Skyline spec
    public class RootEndpointController : BaseController
    {
        [HttpGet]
        [ActionName("RootEndpoint")]
        public IHttpActionResult RootEndpoint()
        {
            return Ok(this.GetV1());
        }

        private ApiVersion1 GetV1()
        {
            return new ApiVersion1()
            {
                V1 = GetV1Operations()
            };
        }

        /// <summary>
        /// Both operations are always reported as available at version 1.
        /// </summary>
        private static V1Operations GetV1Operations()
        {
            return new V1Operations()
            {
                Operations = new LicenseOperations()
                {
                    ReadLicenses = new Operation()
                    {
                        Available = true,
                        Version = 1
                    },
                    UpdateLicenses = new Operation()
                    {
                        Available = true,
                        Version = 1
                    }
                }
            };
        }

        /// <summary>
        /// These types exist only to shape the JSON. Their property names are the contract clients
        /// read.
        /// </summary>
        private class ApiVersion1
        {
            public V1Operations V1 { get; set; }
        }

        private class V1Operations
        {
            public LicenseOperations Operations { get; set; }
        }

        private class LicenseOperations
        {
            /// <summary>
            /// The hyphenated names are fixed here. The other properties follow the serializer's
            /// naming settings, so renaming any of them changes the response.
            /// </summary>
            [JsonProperty("read-licenses")]
            public Operation ReadLicenses { get; set; }

            [JsonProperty("update-licenses")]
            public Operation UpdateLicenses { get; set; }
        }

        private class Operation
        {
            public bool Available { get; set; }

            public int Version { get; set; }
        }
    }
}
