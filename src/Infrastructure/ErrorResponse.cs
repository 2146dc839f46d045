/*
 * Builds HTTP error responses whose body is a BaseResponse wrapping a SkylineError, serialized as
 * UTF-8 JSON with camelCase property names and with enums written as names rather than numbers.
 */
using NationalInstruments.LicenseService.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Net;
using System.Net.Http;
using System.Text;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public static class ErrorResponse
    {
        /// <summary>
        /// Built once and shared by every call, so all error bodies produced here have the same
        /// shape.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters =
            {
                new StringEnumConverter()
            }
        };

        public static HttpResponseMessage Create(HttpStatusCode statusCode, SkylineError error)
        {
            var body = Serialize(new BaseResponse(error));

            return new HttpResponseMessage(statusCode) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }

        private static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, _serializerSettings);
        }
    }
}
