// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Microsoft.Graph
{
    /// <summary>A Graph call that answered a non-success status; the message names the status and Graph's error.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpResponseHeaders responseHeaders = null, HttpStatusCode statusCode = default, string rawResponseBody = null, Exception innerException = null)
            : base(BuildMessage(error, statusCode), innerException)
        {
            Error = error;
            ResponseHeaders = responseHeaders;
            StatusCode = statusCode;
            RawResponseBody = rawResponseBody;
        }

        /// <summary>The "error" object of the answer (code, message).</summary>
        public Error Error { get; }

        public HttpStatusCode StatusCode { get; }

        public HttpResponseHeaders ResponseHeaders { get; }

        public string RawResponseBody { get; }

        /// <summary>True when Graph's error code equals errorCode (case-insensitive).</summary>
        public bool IsMatch(string errorCode)
        {
            return string.Equals(Error?.Code, errorCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Builds the exception from a failed answer and its body {"error":{"code","message"}}.</summary>
        internal static ServiceException FromResponse(HttpResponseMessage response, string body)
        {
            Error error = null;
            try
            {
                error = JsonConvert.DeserializeObject<ErrorResponse>(body ?? string.Empty)?.Error;
            }
            catch (JsonException)
            {
            }

            error = error ?? new Error { Code = response.StatusCode.ToString(), Message = response.ReasonPhrase };
            return new ServiceException(error, response.Headers, response.StatusCode, body);
        }

        private static string BuildMessage(Error error, HttpStatusCode statusCode)
        {
            return "Status Code: " + statusCode + Environment.NewLine
                + "Code: " + error?.Code + Environment.NewLine
                + "Message: " + error?.Message;
        }

        private class ErrorResponse
        {
            [JsonProperty("error")]
            public Error Error { get; set; }
        }
    }

    /// <summary>Graph's error object.</summary>
    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>Other members, e.g. innerError with request-id and date.</summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }

        public override string ToString()
        {
            return "Code: " + Code + Environment.NewLine + "Message: " + Message;
        }
    }
}
