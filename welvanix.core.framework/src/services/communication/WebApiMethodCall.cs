/*
 * Sends JSON HTTP requests to a web API below a fixed root address and can deserialize the JSON
 * reply. InvokeResult and Invoke first turn an object's public properties into a query string in
 * buildUri. They then hand the absolute URI to executeCall, which builds an HttpWebRequest, writes
 * a JSON body for non-GET methods and passes the response to an optional handler. The status of
 * the latest attempt is kept in LastStatusCode, so callers that suppress exceptions can inspect it
 * afterwards.
 */
using welvanix.core.framework.attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;

namespace welvanix.core.framework.services.communication
{
    public sealed class WebApiMethodCall
    {
        public const string Get = "GET";
        public const string Post = "POST";
        public const string Put = "PUT";
        public const string Patch = "PATCH";
        public const string Delete = "DELETE";

        /// <summary>
        /// Maps a query value's exact runtime type to its text form before escaping. buildQuery
        /// indexes this table directly, so a value of any type not listed here, such as an enum or
        /// a nested object, throws KeyNotFoundException. A DateTime goes through Json.NET and has
        /// its surrounding quotes trimmed, which leaves the date text that Json.NET writes.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, string>> QueryValueConverter = new Dictionary<Type, Func<object, string>>
                                                                                              {
                                                                                                  {typeof(bool), v => v.ToString()},
                                                                                                  {typeof(sbyte), v => v.ToString()},
                                                                                                  {typeof(byte), v => v.ToString()},
                                                                                                  {typeof(char), v => v.ToString()},
                                                                                                  {typeof(short), v => v.ToString()},
                                                                                                  {typeof(ushort), v => v.ToString()},
                                                                                                  {typeof(int), v => v.ToString()},
                                                                                                  {typeof(uint), v => v.ToString()},
                                                                                                  {typeof(long), v => v.ToString()},
                                                                                                  {typeof(ulong), v => v.ToString()},
                                                                                                  {typeof(float), v => v.ToString()},
                                                                                                  {typeof(double), v => v.ToString()},
                                                                                                  {typeof(string), v => v.ToString()},
                                                                                                  {typeof(Guid), v => v.ToString()},
                                                                                                  {typeof(DateTime), v => JsonConvert.SerializeObject(v).Trim('"')}
                                                                                              };

        /// <summary>
        /// Request timeout in milliseconds, copied to HttpWebRequest.Timeout; the default of 900000
        /// is 15 minutes.
        /// </summary>
        private readonly int timeout;

        public WebApiMethodCall(List<object> previousResponses, string rootUri, int timeout = 900000)
        {
            this.timeout = timeout;

            this.PreviousResponses = previousResponses;

            if (!rootUri.EndsWith("/")) rootUri += "/";
            this.RootUri = new Uri(rootUri);
        }

        public List<object> PreviousResponses { get; }
        public Uri RootUri { get; }
        /// <summary>
        /// Set on every attempt in executeCall, and 0 when a WebException carried no response, as
        /// with a timeout or a refused connection.
        /// </summary>
        public HttpStatusCode LastStatusCode { get; set; }

        /// <summary>
        /// Invokes web api
        /// </summary>
        public T InvokeResult<T>(
            string relativeUri,
            string method,
            object uriParameters,
            bool throwOnException = true,
            object body = null,
            bool ignoreSslError = false)
        {
            var uri = this.buildUri(relativeUri, uriParameters);
            var result = default(T);
            // The handler reads the whole body as a string and deserializes it into result. If the
            // call fails and throwOnException is false, the handler never runs and default(T) is
            // returned.
            this.executeCall(uri, method, throwOnException, body, response =>
            {
                using (var responseStream = new StreamReader(response.GetResponseStream()))
                {
                    var resultString = responseStream.ReadToEnd();

                    result = JsonConvert.DeserializeObject<T>(resultString);
                }
            }, ignoreSslError);

            return result;
        }

        /// <summary>
        /// Each factory is called once, here, before the request is built, so a retry inside
        /// executeCall reuses the same values. ignoreSslError is not passed on and keeps its
        /// default of false.
        /// </summary>
        public T InvokeResult<T>(
            Func<string> relativeUriFactory,
            string method,
            Func<object> uriParametersFactory,
            bool throwOnException = true,
            Func<object> bodyFactory = null)
        {
            return this.InvokeResult<T>(
                relativeUriFactory(),
                method,
                uriParametersFactory(),
                throwOnException,
                bodyFactory != null ? bodyFactory() : null);
        }

        public void Invoke(
            string relativeUri,
            string method,
            object uriParameters,
            bool throwOnException = true,
            object body = null,
            bool ignoreSslError = false)
        {
            var uri = this.buildUri(relativeUri, uriParameters);
            this.executeCall(uri, method, throwOnException, body, ignoreSslError: ignoreSslError);
        }

        /// <summary>
        /// Reads each public property of uriParameters, which must not be null because GetType is
        /// called on it. A non-string IEnumerable expands to one pair per element, so new { ids =
        /// new[] { 1, 2 }, q = "a b" } yields "ids=1&amp;ids=2&amp;q=a%20b". An empty collection
        /// adds no pair at all.
        /// </summary>
        private Uri buildUri(string relativeUri, object uriParameters)
        {
            var query = new StringBuilder();
            foreach (var parameterProperty in uriParameters.GetType().GetProperties())
            {
                var value = parameterProperty.GetValue(uriParameters);
                if (!(value is string) && value is System.Collections.IEnumerable collection)
                {
                    foreach (var item in collection)
                    {
                        this.buildQuery(query, parameterProperty.Name, item);
                    }
                }
                else
                {
                    this.buildQuery(query, parameterProperty.Name, value);
                }
            }

            // Without parameters no '?' is appended. The relative part is resolved against RootUri
            // by the standard Uri rules, so a relative URI that starts with '/' replaces the
            // root's path.
            return new Uri(this.RootUri, query.Length > 0 ? $"{relativeUri}?{query}" : relativeUri);
        }

        private void buildQuery(StringBuilder query, string parameterName, object parameterValue)
        {
            if (query.Length > 0) query.Append("&");

            // A null value, including a null element of a collection, is written as the literal
            // text "null" rather than omitted. Only the value is escaped; the property name goes
            // in as is.
            query.Append(
                parameterName + "=" + (parameterValue != null ? Uri.EscapeDataString(QueryValueConverter[parameterValue.GetType()](parameterValue)) : "null"));
        }

        private void executeCall(Uri uri, string method, bool throwOnException, object body, Action<HttpWebResponse> responseHandler = null, bool ignoreSslError = false)
        {
            // At most two attempts are made. Only a 500 Internal Server Error on the first attempt
            // triggers one retry after 500 ms; any other failure, or a second 500, ends the loop.
            var repeats = 2;

            while (repeats > 0)
            {
                var request = WebRequest.CreateHttp(uri);
                if (ignoreSslError)
                    request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => true;
                request.ContentType = "application/json";
                request.Timeout = this.timeout;
                request.Method = method;

                try
                {
                    if (method.Equals(Get))
                    {
                        request.ContentLength = 0;
                    }
                    else
                    {
                        // Every non-GET method, DELETE included, sends a JSON body, and a null
                        // body is serialized as the text "null".
                        var bodyData = JsonConvert.SerializeObject(body);
                        var encodedMessage = Encoding.UTF8.GetBytes(bodyData);
                        request.ContentLength = encodedMessage.Length;

                        using (var requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(encodedMessage, 0, encodedMessage.Length);
                        }
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        this.LastStatusCode = response.StatusCode;
                        responseHandler?.Invoke(response);
                    }
                }
                catch (WebException e)
                {
                    var errorResponse = (HttpWebResponse)e.Response;
                    this.LastStatusCode = errorResponse != null ? errorResponse.StatusCode : default(HttpStatusCode);

                    if (this.LastStatusCode == HttpStatusCode.InternalServerError && repeats > 1)
                    {
                        repeats--;
                        Thread.Sleep(500);
                        continue;
                    }

                    // Rethrowing keeps the original WebException. With throwOnException false, the
                    // failure is visible only through LastStatusCode.
                    if (throwOnException) throw;
                    break;
                }

                break;
            }
        }

    }

}
