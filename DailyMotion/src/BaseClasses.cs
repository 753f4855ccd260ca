/*
 * Holds the shared plumbing for the DailyMotion add-in: an encoding-config subclass with one
 * changed default, the generated accessor for embedded strings and bitmaps, and an abstract HTTP
 * API base class. A subclass of IApi calls one of the Send*Request overloads. Each overload
 * funnels into a single private method that picks the WebClient call by request type, turns
 * WebExceptions into ApiException unless a subclass handles them, and then passes the body to
 * TryParseResponse. TryParseResponse calls the subclass's Deserialize and logs the outcome.
 * ResponseHelper lets callers test a parsed response for null or failure, and can optionally build
 * an exception that describes the failure.
 */
using System;
using System.Web;
using System.Timers;
using CefCOMLib;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using XSplit.ControlLibrary;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using System.Collections.Generic;
using static BriviRa.Xsplit.AddinFramework.Extensions;

namespace DailyMotion
{
    /// <summary>
    /// Video encoding settings that start from the base VideoEncodingConfig values, with d_keyint
    /// replaced.
    /// </summary>
    public class VecOverridableDefaults : VideoEncodingConfig
    {
        public VecOverridableDefaults()
        {
            // Runs after the base constructor, so "2" replaces whatever the base set, and any
            // later assignment by a caller still wins.
            d_keyint = "2";
        }
    }
}

namespace DailyMotion.Properties
{
    /// <summary>
    /// Strongly typed access to the assembly's embedded resources. Every property looks up its
    /// entry by name through one shared ResourceManager.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        /// <summary>
        /// Created on first access to ResourceManager and reused afterwards.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        /// <summary>
        /// While this stays null, each lookup passes null as the culture, and ResourceManager then
        /// uses the thread's current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    // The base name must match the embedded .resources name in this assembly, or
                    // every lookup below fails at run time.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DailyMotion.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string ApiKey
        {
            get
            {
                // ResourceManager.GetString returns null when no entry has this name, so callers
                // receive null rather than an exception.
                return ResourceManager.GetString("ApiKey", resourceCulture);
            }
        }

        internal static string ApiSecret
        {
            get
            {
                return ResourceManager.GetString("ApiSecret", resourceCulture);
            }
        }

        /// <summary>
        /// Each bitmap property below follows the same pattern: fetch by name and cast. A missing
        /// entry gives null, and an entry that is not a Bitmap throws InvalidCastException.
        /// </summary>
        internal static global::System.Drawing.Bitmap BigBorderBottom
        {
            get
            {
                object obj = ResourceManager.GetObject("BigBorderBottom", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap BigBorderSide
        {
            get
            {
                object obj = ResourceManager.GetObject("BigBorderSide", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap BigBorderTop
        {
            get
            {
                object obj = ResourceManager.GetObject("BigBorderTop", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_clicked_L
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_clicked_L", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_clicked_M
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_clicked_M", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_clicked_R
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_clicked_R", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_hover_L
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_hover_L", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_hover_M
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_hover_M", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_hover_R
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_hover_R", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_normal_L
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_normal_L", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_normal_M
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_normal_M", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap btn_normal_R
        {
            get
            {
                object obj = ResourceManager.GetObject("btn_normal_R", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap dailymotion_16
        {
            get
            {
                object obj = ResourceManager.GetObject("dailymotion_16", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap img_check
        {
            get
            {
                object obj = ResourceManager.GetObject("img_check", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap img_icon
        {
            get
            {
                object obj = ResourceManager.GetObject("img_icon", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap img_x
        {
            get
            {
                object obj = ResourceManager.GetObject("img_x", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap loading32
        {
            get
            {
                object obj = ResourceManager.GetObject("loading32", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap logo
        {
            get
            {
                object obj = ResourceManager.GetObject("logo", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}

namespace DailyMotion.ApiBase
{
    /// <summary>
    /// Base for JSON-style web API clients. Subclasses supply the display name, the base URL and
    /// Deserialize, and may override the logging, client-creation and WebException hooks.
    /// </summary>
    public abstract class IApi
    {
        /// <summary>
        /// Copied into Timeout by the constructor and later handed to TimedWebClient for each
        /// client this class creates.
        /// </summary>
        private const int DefaultTimeout = 20000;

        protected IApi(string displayName, string baseUrl)
        {
            this.DisplayName = displayName;
            this.BaseUrl = baseUrl;
            this.Timeout = DefaultTimeout;
        }

        /// <summary>
        /// Gates every WriteToDebug call, so overriding it turns request and response logging on or
        /// off for one subclass.
        /// </summary>
        public virtual bool ShowDebugMessages
        {
            get { return StaticClass.DevDebug; }
        }

        public virtual int Timeout { get; set; }

        protected string DisplayName { get; private set; }

        protected string BaseUrl { get; private set; }

        /// <summary>
        /// A null return is treated as a parse failure by TryParseResponse, the same as a thrown
        /// exception.
        /// </summary>
        protected abstract T Deserialize<T>(string s) where T : IResponse;

        /// <summary>
        /// Builds the log line for a parsed response: success or failure, the response's CLR type,
        /// then the response's own ToString.
        /// </summary>
        protected virtual string PrintResponse<T>(T response) where T : IResponse
        {
            return
            (
            response.IsSuccessful ?
            "Request succeeded. Response Type: " + typeof(T).ToString() :
            "Request failed. Response Type: " + typeof(T).ToString()
            ) + "; " + response.ToString();
        }

        protected virtual void WriteToDebug(string message)
        {
            if (ShowDebugMessages)
                Utility.WriteToDebugView(string.Format("{0} :: {1}", DisplayName, message),
                    "devdebug");
        }

        /// <summary>
        /// A new client is made for each request that has no caller-supplied client. BaseAddress
        /// lets the relative request path resolve against BaseUrl.
        /// </summary>
        protected virtual WebClient GetPresetWebClient()
        {
            return new TimedWebClient(Timeout) { BaseAddress = BaseUrl };
        }

        /// <summary>
        /// By default nothing is handled, so every WebException becomes an ApiException. An
        /// override can return true with a body (for example an error payload), which is then
        /// parsed like a normal response.
        /// </summary>
        protected virtual bool TryHandleWebException(System.Net.WebException e, out string response)
        {
            response = null;
            return false;
        }

        protected virtual void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries,
            HttpRequestType requestType)
        {
            // The query-string part is appended only when queries is non-null and non-empty.
            WriteToDebug(
                string.Format("Sending {0} request. Relative URL: {1}{2}", requestType.Value, request,
                (queries == null || queries.Count == 0 ? "" : ("; Query string: " + Utility.ToQueryString(queries)))));
        }

        protected virtual string UrlEncode(string input)
        {
            return Utility.EscapeUriDataStringRfc3986(input);
        }

        /// <summary>
        /// The GET, POST, PUT and DELETE overloads below differ only in the request type and
        /// whether a client is passed. They all end in SendHttpUploadRequest.
        /// </summary>
        protected T SendGetRequest<T>(string request) where T : IResponse
        {
            return this.SendGetRequest<T>(request, null);
        }

        protected T SendGetRequest<T>(string request, IDictionary<string, string> queries) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request, queries, HttpRequestType.GET);
        }

        protected T SendPostRequest<T>(string request, IDictionary<string, string> queries) where T : IResponse
        {
            return this.SendPostRequest<T>(request, queries, null);
        }

        protected T SendPostRequest<T>(string request, IDictionary<string, string> queries, WebClient client) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request, queries, HttpRequestType.POST, client);
        }

        protected T SendPostRequest<T>(string request, string data) where T : IResponse
        {
            return this.SendPostRequest<T>(request, data, null);
        }

        /// <summary>
        /// The raw body travels in the queries dictionary under the key "data", because the shared
        /// method takes only a dictionary. The POST_STRING branch unpacks it again.
        /// </summary>
        protected T SendPostRequest<T>(string request, string data, WebClient client) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request,
                new Dictionary<string, string>() { { "data", data } }, HttpRequestType.POST_STRING, client);
        }

        protected T SendPutRequest<T>(string request, IDictionary<string, string> queries) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request, queries, HttpRequestType.PUT);
        }

        protected T SendDeleteRequest<T>(string request) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request, null, HttpRequestType.DELETE);
        }

        private T SendHttpUploadRequest<T>(
            string request, IDictionary<string, string> queries, HttpRequestType requestType) where T : IResponse
        {
            return this.SendHttpUploadRequest<T>(request, queries, requestType, null);
        }

        /// <summary>
        /// Sends one request and parses the body as T. Failures surface as ApiException, either
        /// from the network step or from TryParseResponse.
        /// </summary>
        private T SendHttpUploadRequest<T>(
            string request, IDictionary<string, string> queries, HttpRequestType requestType, WebClient client) where T : IResponse
        {
            string responseString;
            // Records whether this method owns the client. Only clients created here are disposed
            // in the finally block, so a caller-supplied client stays usable afterwards.
            var clientNull = false;
            if (client == null)
            {
                client = GetPresetWebClient();
                clientNull = true;
            }
            try
            {
                WriteHttpRequestToDebug(request, queries, requestType);

                try
                {
                    if (requestType.Equals(HttpRequestType.GET))
                    {
                        // GET sends queries as the URL query string. A null dictionary leaves the
                        // client's QueryString untouched.
                        if (queries != null)
                            client.QueryString = Utility.ToNameValueCollection(queries);

                        responseString = client.DownloadString(request);
                    }
                    else if (requestType.Equals(HttpRequestType.DELETE))
                    {
                        // DELETE uses UploadString with an explicit method name and an empty body,
                        // because DownloadString can only issue GET.
                        responseString = client.UploadString(request, requestType.Value, string.Empty);
                    }
                    else if (requestType.Equals(HttpRequestType.POST_STRING))
                    {
                        // A POST_STRING request without the dictionary cannot carry its body, so
                        // it is rejected before any network call.
                        if (queries == null)
                            throw new ArgumentNullException("queries");

                        // The two-argument UploadString uses WebClient's default upload method,
                        // POST.
                        responseString = client.UploadString(request, queries["data"]);
                    }
                    else
                    {
                        // Any other type (POST, PUT) sends the dictionary form-encoded with
                        // requestType.Value as the HTTP method, and decodes the response bytes as
                        // UTF-8.
                        responseString =
                            Encoding.UTF8.GetString(client.UploadValues(request, requestType.Value,
                            Utility.ToNameValueCollection(queries)));
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // When a subclass's handler returns true, responseString holds its substitute
                    // body and execution continues to parsing.
                    if (!TryHandleWebException(ex, out responseString))
                        throw new ApiException(message: null, innerException: ex);
                }

                // Parsing sits outside the inner try, so a parse error raised by TryParseResponse
                // is not mistaken for a network WebException.
                return TryParseResponse<T>(responseString);
            }
            finally
            {
                if (clientNull && client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Private, so derived classes must chain to the protected constructor that sets
        /// DisplayName, BaseUrl and Timeout.
        /// </summary>
        private IApi()
        {
        }

        /// <summary>
        /// Any failure, whether an exception from Deserialize or a null result, is rethrown as
        /// ApiException wrapping a WebException with status ReceiveFailure. Callers therefore catch
        /// one exception type for both network and parse errors.
        /// </summary>
        protected T TryParseResponse<T>(string responseString) where T : IResponse
        {
            WriteToDebug(string.Format("Parsing response string: {0}", responseString));

            T response;

            try
            {
                response = Deserialize<T>(responseString);
                if (response == null)
                    throw new ArgumentException("Response string does not match type argument", "responseType");
            }
            catch (Exception ex)
            {
                throw new ApiException(message: null,
                    innerException: new System.Net.WebException(
                        message: "The remote server returned an unexpected response.",
                        innerException: ex,
                        status: WebExceptionStatus.ReceiveFailure,
                        response: null));
            }

            // Reached only after a non-null parse, so PrintResponse never sees a null response
            // here.
            WriteToDebug(string.Format("Deserialized response: {0}", PrintResponse(response)));

            return response;
        }
    }

    /// <summary>
    /// Exception type raised for failed API calls.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message)
            : base(message)
        {
        }

        public ApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Prefers the inner exception's text. For example, a parse failure from TryParseResponse
        /// reports "The remote server returned an unexpected response." even though ApiException's
        /// own message is null.
        /// </summary>
        public override string Message
        {
            get
            {
                return InnerException != null && !string.IsNullOrEmpty(InnerException.Message) ?
                    InnerException.Message : base.Message;
            }
        }
    }

    public static partial class ResponseHelper
    {
        /// <summary>
        /// Treats a missing response the same as a failed one, so callers need a single check.
        /// </summary>
        public static bool IsNullOrUnsuccessful(this IResponse response)
        {
            return (response == null) || (!response.IsSuccessful);
        }

        /// <summary>
        /// Same test, but also produces an exception describing the failure without throwing it.
        /// Null gives a NullReferenceException, and unsuccessful gives a DMApiException built from
        /// the response's ErrorMessage with code ParameterMissingOrInvalid. Success gives e = null
        /// and returns false.
        /// </summary>
        public static bool IsNullOrUnsuccessful(this IResponse response, out Exception e)
        {
            if (response == null)
            {
                e = new NullReferenceException("response is null");
                return true;
            }
            if (!response.IsSuccessful)
            {
                e = new DMApiException(new Response()
                {
                    error = new DMError()
                    {
                        code = ErrorCode.ParameterMissingOrInvalid,
                        message = response.ErrorMessage
                    }
                });
                return true;
            }
            e = null;
            return false;
        }
    }

}
