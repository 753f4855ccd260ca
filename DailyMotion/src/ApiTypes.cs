/*
 * Shared pieces of the Dailymotion API client: a reply model whose error object decides success,
 * and an exception that carries a failed reply. It also holds request-method tokens, a web client
 * with a per-request timeout, and string helpers for query building and timestamps. A reply read
 * from JSON counts as successful while its error field stays null. DMApiException wraps such a
 * reply, so callers can read both the server's message and the parsed error. Token replies derive
 * from the same Response base, so they carry errors the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace DailyMotion.ApiBase
{
    /// <summary>
    /// A reply of the web API: successful unless it carries an error.
    /// </summary>
    public interface IResponse
    {
        bool IsSuccessful { get; }
        string ErrorMessage { get; }
    }

    /// <summary>
    /// The API answers an error as {"error":{"code":…,"message":…}}.
    /// </summary>
    public class Response : IResponse
    {
        public DMError error;

        /// <summary>
        /// Success means only that no error object came back; the reply's other fields are not
        /// checked.
        /// </summary>
        public bool IsSuccessful { get { return error == null; } }

        public string ErrorMessage { get { return error == null ? null : error.message; } }

        public override string ToString()
        {
            // For example, a ParameterMissingOrInvalid error with message m prints as
            // "ParameterMissingOrInvalid: m", because the enum is formatted by name.
            return IsSuccessful ? "OK" : string.Format("{0}: {1}", error.code, error.message);
        }
    }

    public class DMError
    {
        public ErrorCode code;
        public string message;
    }

    public enum ErrorCode
    {
        ParameterMissingOrInvalid,
        AccessTokenExpired,
    }

    /// <summary>
    /// An error that the API answered; its message is the server's.
    /// </summary>
    public class DMApiException : ApiException
    {
        /// <summary>
        /// A null reply is accepted; the exception message and ErrorResponse are then both null.
        /// </summary>
        public DMApiException(Response errorResponse)
            : base(errorResponse == null ? null : errorResponse.ErrorMessage)
        {
            ErrorResponse = errorResponse;
        }

        public Response ErrorResponse { get; private set; }
    }

    public sealed class HttpRequestType
    {
        public static readonly HttpRequestType GET = new HttpRequestType("GET");
        public static readonly HttpRequestType POST = new HttpRequestType("POST");
        /// <summary>
        /// This token shares the POST verb with POST, so the two differ only as instances; compare
        /// references, not Value.
        /// </summary>
        public static readonly HttpRequestType POST_STRING = new HttpRequestType("POST");
        public static readonly HttpRequestType PUT = new HttpRequestType("PUT");
        public static readonly HttpRequestType DELETE = new HttpRequestType("DELETE");

        private HttpRequestType(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// A web client whose requests time out after the given milliseconds.
    /// </summary>
    public class TimedWebClient : WebClient
    {
        private readonly int timeout;

        public TimedWebClient(int timeout)
        {
            this.timeout = timeout;
            // Strings are encoded and decoded as UTF-8 instead of the default encoding of
            // WebClient.
            Encoding = Encoding.UTF8;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Every request this client creates gets the timeout in milliseconds, since WebClient
            // itself has no timeout setting.
            request.Timeout = timeout;
            return request;
        }
    }

    public static class Utility
    {
        public static void WriteToDebugView(string message, string category = null)
        {
            Trace.WriteLine(string.IsNullOrEmpty(category) ? message : category + " " + message);
        }

        public static void WriteException(Exception e)
        {
            WriteToDebugView(e.ToString(), "exception");
        }

        public static string ToQueryString(IDictionary<string, string> queries)
        {
            // Keys and values are both escaped and joined in the dictionary's enumeration order;
            // for example {a: "x y"} gives "a=x%20y".
            return string.Join("&", queries.Select(q => EscapeUriDataStringRfc3986(q.Key) + "=" + EscapeUriDataStringRfc3986(q.Value)));
        }

        /// <summary>
        /// Escapes as RFC 3986 asks: also !, *, ', ( and ), which Uri.EscapeDataString leaves.
        /// </summary>
        public static string EscapeUriDataStringRfc3986(string value)
        {
            // A null value escapes to an empty string.
            var escaped = new StringBuilder(Uri.EscapeDataString(value ?? ""));
            // Uri.HexEscape gives uppercase hex, so "(" becomes "%28".
            foreach (var c in new[] { "!", "*", "'", "(", ")" })
                escaped.Replace(c, Uri.HexEscape(c[0]));
            return escaped.ToString();
        }

        public static NameValueCollection ToNameValueCollection(IDictionary<string, string> queries)
        {
            var collection = new NameValueCollection();
            // A null dictionary gives an empty collection.
            if (queries != null)
                foreach (var q in queries)
                    collection.Add(q.Key, q.Value);
            return collection;
        }

        public static string UrlEncode(string value)
        {
            return EscapeUriDataStringRfc3986(value);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC, as local time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // The seconds are added to the UTC epoch, and the result is then converted to the
            // machine's time zone.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }
    }

    public static partial class ResponseHelper
    {
        public static string GetErrorMessageOrDefault(Response response, string defaultMessage)
        {
            // The default is used both for a null reply and for a reply without an error message,
            // so a successful reply also yields the default.
            return response == null || string.IsNullOrEmpty(response.ErrorMessage) ? defaultMessage : response.ErrorMessage;
        }
    }
}

namespace DailyMotion.ApiMethods
{
    /// <summary>
    /// The token endpoint's reply.
    /// </summary>
    public class AuthTokenJson : DailyMotion.ApiBase.Response
    {
        public string access_token;
        public int expires_in;
        public string refresh_token;
    }
}
