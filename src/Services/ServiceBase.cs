/*
 * Shared HTTP plumbing for API service classes. Each protected helper builds a request with one of
 * the Build methods and passes it to a Request processor. The processor sends it through the one
 * HttpClient, turns a non-2xx status into a failed response through TryToExtractError, and
 * otherwise parses the body. The client's own timeout is infinite, so request limits come from
 * TimeoutHandler, and its TimeoutException becomes a response marked as a timeout. Failures come
 * back as configured ServiceResponse objects, not exceptions; the stream path returns null
 * instead. A 401 status raises OnSessionExpired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace NorsaDex.Services
{
    public class ServiceBase : IServiceBase
    {
        /// <summary>
        /// When true, request bodies and response or error bodies are written to the console.
        /// </summary>
        private readonly bool ShowPayloads;
        private readonly string serviceName;
        /// <summary>
        /// Base address put before every path by plain string concatenation, so it must form an
        /// absolute URI together with the path.
        /// </summary>
        private readonly string apiUrl;

        // Http Client
        protected HttpClient Client { get; set; }

        // Event Handlers
        public event EventHandler OnSessionExpired;

        public ServiceBase(string serviceName, string apiUrl)
        {
            this.serviceName = serviceName;
            this.apiUrl = apiUrl;

            // Handler chain: TimeoutHandler applies per-request time limits, then
            // HttpClientHandler does the transfer and decompresses gzip or deflate bodies.
            TimeoutHandler handler = new TimeoutHandler()
            {
                InnerHandler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
                }
            };

            // HttpClient's own timeout is made infinite so that its 100-second default cannot end
            // a request before TimeoutHandler does; otherwise a request given a 5-minute timeout
            // would still fail at 100 seconds.
            Client = new HttpClient(handler)
            {
                MaxResponseContentBufferSize = 125600000,
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };

            // Added once to the default headers, so every request from this instance carries it.
            AddClientInfoHeader();
        }

        /// <summary>
        /// Builds one header value such as
        /// "appversion=1.2;platform=android;osversion=13;idiom=phone" from app and device
        /// information.
        /// </summary>
        private void AddClientInfoHeader()
        {
            string appVersion = AppInfo.VersionString;
            string platform = DeviceInfo.Platform.ToString().ToLower();
            string osVersion = DeviceInfo.VersionString;
            string idiom = DeviceInfo.Idiom.ToString().ToLower();
            string header = $"appversion={appVersion};platform={platform};osversion={osVersion};idiom={idiom}";
            Client.DefaultRequestHeaders.Add("X-VV-Client", header);
        }

        #region Public Outgoing Protected Methods

        /// <summary>
        /// The whole response body is deserialized as T itself, so T's JSON properties sit beside
        /// the status fields it inherits.
        /// </summary>
        protected async Task<T> GetWithJsonResponse<T>(string path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where T : ServiceResponse, new()
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithJsonResponse<T>(request, cancellationToken);
        }

        /// <summary>
        /// Expects the body to be a JSON array; each element becomes a T in the response's
        /// Collection.
        /// </summary>
        protected async Task<S> GetWithJsonCollectionResponse<S, T>(string path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceCollectionResponse<T>, new()
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithJsonCollectionResponse<S, T>(request, cancellationToken);
        }

        /// <summary>
        /// The body is deserialized as T and placed in Child, keeping the payload apart from the
        /// status fields.
        /// </summary>
        protected async Task<S> GetWithJsonChildResponse<S, T>(string path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceObjectResponse<T>, new()
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithJsonChildResponse<S, T>(request, cancellationToken);
        }

        /// <summary>
        /// Success is first decided by the status code; only a 2xx body is passed to
        /// successCondition, whose result becomes WasSuccessful.
        /// </summary>
        protected async Task<ServiceResponse> GetWithSuccessCondition(string path, Func<string, bool> successCondition, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithSuccessCondition(request, successCondition, cancellationToken);
        }

        protected async Task<S> GetWithCustomResponseProcessing<S>(string path, Func<string, S> processor, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceResponse, new()
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithCustomResponseProcessing<S>(request, processor, cancellationToken);
        }

        /// <summary>
        /// Returns the raw body stream without checking the status, or null on any exception.
        /// </summary>
        protected async Task<Stream> GetWithStreamResponse(string path, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildGet(path, timeout);
            return await RequestWithStreamResponse(request, cancellationToken);
        }

        /// <summary>
        /// The response body is ignored; a 2xx status alone means success.
        /// </summary>
        protected async Task<ServiceResponse> PostWithNoResponse(string path, object requestObject, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithNoResponse(request, cancellationToken);
        }

        protected async Task<T> PostWithJsonResponse<T>(string path, object requestObject, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where T : ServiceResponse, new()
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithJsonResponse<T>(request, cancellationToken);
        }

        protected async Task<S> PostWithJsonChildResponse<S, T>(string path, object requestObject, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceObjectResponse<T>, new()
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithJsonChildResponse<S, T>(request, cancellationToken);
        }

        protected async Task<S> PutWithJsonChildResponse<S, T>(string path, object requestObject, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceObjectResponse<T>, new()
        {
            HttpRequestMessage request = BuildPut(path, requestObject, timeout);
            return await RequestWithJsonChildResponse<S, T>(request, cancellationToken);
        }

        /// <summary>
        /// Sends a DELETE that can carry a JSON body, built the same way as a POST body.
        /// </summary>
        protected async Task<ServiceResponse> DeleteWithSuccessCondition(string path, object requestObject, Func<string, bool> successCondition, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildDelete(path, requestObject, timeout);
            return await RequestWithSuccessCondition(request, successCondition, cancellationToken);
        }

        protected async Task<ServiceResponse> PutWithSuccessCondition(string path, object requestObject, Func<string, bool> successCondition, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildPut(path, requestObject, timeout);
            return await RequestWithSuccessCondition(request, successCondition, cancellationToken);
        }

        protected async Task<S> PostWithJsonCollectionResponse<S, T>(string path, object requestObject, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where S : ServiceCollectionResponse<T>, new()
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithJsonCollectionResponse<S, T>(request, cancellationToken);
        }

        protected async Task<ServiceResponse> PostWithSuccessCondition(string path, object requestObject, Func<string, bool> successCondition, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithSuccessCondition(request, successCondition, cancellationToken);
        }

        protected async Task<ServiceResponse> PostWithCustomResponseProcessing(string path, object requestObject, Func<string, ServiceResponse> processor, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = BuildPost(path, requestObject, timeout);
            return await RequestWithCustomResponseProcessing<ServiceResponse>(request, processor, cancellationToken);
        }       

        #endregion

        #region Private/Protected Workhorses

        /// <summary>
        /// new Uri throws for a malformed address, and that happens before any try block in the
        /// Request methods, so the exception reaches the caller instead of becoming a failed
        /// response.
        /// </summary>
        private HttpRequestMessage BuildGet(string path, TimeSpan? timeout = null)
        {
            Uri targetUri = new Uri(apiUrl + path);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, targetUri);
            request.SetTimeout(timeout);
            return request;
        }

        private HttpRequestMessage BuildPutOrPost(HttpMethod method, string path, object requestObject, TimeSpan? timeout = null)
        {
            Uri targetUri = new Uri(apiUrl + path);
            HttpRequestMessage request = new HttpRequestMessage(method, targetUri);
            request.SetTimeout(timeout);

            // A null requestObject sends the request with no body.
            if (requestObject != null)
            {
                // Serializes with ignoreNull false, so null properties go out as explicit JSON
                // nulls; responses are read with nulls ignored.
                string json = JsonConvert.SerializeObject(requestObject, GetJsonSerializerSettings(false));
                if (ShowPayloads)
                    Console.WriteLine($"{serviceName}:{path}: {json}");
                StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                request.Content = content;
            }

            return request;
        }

        private HttpRequestMessage BuildDelete(string path, object requestObject, TimeSpan? timeout = null)
        {
            // The timeout is applied here, after BuildPutOrPost has already stored null; the later
            // call decides the stored value.
            HttpRequestMessage request = BuildPutOrPost(HttpMethod.Delete, path, requestObject);
            request.SetTimeout(timeout);
            return request;
        }

        private HttpRequestMessage BuildPost(string path, object requestObject, TimeSpan? timeout = null)
        {
            HttpRequestMessage request = BuildPutOrPost(HttpMethod.Post, path, requestObject);
            request.SetTimeout(timeout);
            return request;
        }

        private HttpRequestMessage BuildPut(string path, object requestObject, TimeSpan? timeout = null)
        {
            HttpRequestMessage request = BuildPutOrPost(HttpMethod.Put, path, requestObject);
            request.SetTimeout(timeout);
            return request;
        }

        /// <summary>
        /// Hook for subclasses, called only for 2xx responses and before the body is read.
        /// </summary>
        protected virtual void OnResponse(HttpResponseMessage response)
        {

        }

        /// <summary>
        /// The default, ignoreNull true, is used when reading responses, so JSON nulls leave
        /// properties at their default values.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings(bool ignoreNull = true)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            if (ignoreNull)
                settings.NullValueHandling = NullValueHandling.Ignore;
            return settings;
        }

        #endregion

        #region Private Request Processing


        /// <summary>
        /// Order: send, map a non-2xx status to a failed T, call the hook, read the body, then
        /// deserialize. A TimeoutException becomes a 408 timeout response. Any other exception,
        /// including a caller's cancellation or bad JSON, becomes a response carrying that
        /// exception.
        /// </summary>
        async private Task<T> RequestWithJsonResponse<T>(HttpRequestMessage request, CancellationToken cancellationToken) where T : ServiceResponse, new()
        {
            string responseContent = null;
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
                // A non-null value means the status was not 2xx and the body has already been read
                // for an error message.
                T error = await TryToExtractError<T>(response);
                if (error != null)
                    return error;
                OnResponse(response);
                responseContent = await response.Content.ReadAsStringAsync();
                if (ShowPayloads)
                    Console.WriteLine($"Payload: {responseContent}");
                return JsonConvert.DeserializeObject<T>(responseContent, GetJsonSerializerSettings());
            }
            catch (Exception exception)
            {
                if (exception is TimeoutException)
                    return (T)new T().ConfigureAsTimeout();

                // Track Error
                TrackError(exception, request.RequestUri.AbsolutePath, request.ToString(), responseContent);

                // Return Error
                return (T)new T().ConfigureErrorWithException(exception);
            }
        }


        /// <summary>
        /// Same flow as RequestWithJsonResponse, but this method also reports a caller's
        /// cancellation as a cancelled response instead of a general error.
        /// </summary>
        async private Task<S> RequestWithJsonChildResponse<S, T>(HttpRequestMessage request, CancellationToken cancellationToken) where S : ServiceObjectResponse<T>, new()
        {
            string responseContent = null;
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
                S error = await TryToExtractError<S>(response);
                if (error != null)
                    return error;
                OnResponse(response);
                responseContent = await response.Content.ReadAsStringAsync();
                if (ShowPayloads)
                    Console.WriteLine($"Payload: {responseContent}");
                T objectReturned = JsonConvert.DeserializeObject<T>(responseContent, GetJsonSerializerSettings());
                return new S()
                {
                    Child = objectReturned
                };
            }
            catch (Exception exception)
            {
                if (exception is TimeoutException)
                    return (S)new S().ConfigureAsTimeout();

                // TimeoutHandler turns cancellation into a TimeoutException only when the caller's
                // token is not cancelled, so a set token here means the caller cancelled.
                if (cancellationToken.IsCancellationRequested)
                    return (S)new S().ConfigureAsCancelled();

                // Track Error
                TrackError(exception, request.RequestUri.AbsolutePath, request.ToString(), responseContent);

                // Return Error
                return (S)new S().ConfigureErrorWithException(exception);
            }
        }

        async private Task<S> RequestWithJsonCollectionResponse<S, T>(HttpRequestMessage request, CancellationToken cancellationToken) where S : ServiceCollectionResponse<T>, new()
        {
            string responseContent = null;
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
                S error = await TryToExtractError<S>(response);
                if (error != null)
                    return error;
                OnResponse(response);
                responseContent = await response.Content.ReadAsStringAsync();
                if (ShowPayloads)
                    Console.WriteLine($"Payload: {responseContent}");
                // The body must be a JSON array; any other JSON shape throws and is returned as an
                // exception-configured response.
                List<T> collection = JsonConvert.DeserializeObject<List<T>>(responseContent, GetJsonSerializerSettings());
                return new S()
                {
                    Collection = collection
                };
            }
            catch (Exception exception)
            {
                if (exception is TimeoutException)
                    return (S)new S().ConfigureAsTimeout();

                // Track Error
                TrackError(exception, request.RequestUri.AbsolutePath, request.ToString(), responseContent);

                // Return Error
                return (S)new S().ConfigureErrorWithException(exception);
            }
        }

        /// <summary>
        /// Wraps the predicate in a processor that builds a plain ServiceResponse; error statuses
        /// never reach the predicate.
        /// </summary>
        async private Task<ServiceResponse> RequestWithSuccessCondition(HttpRequestMessage request, Func<string, bool> successCondition, CancellationToken cancellationToken)
        {
            return await RequestWithCustomResponseProcessing(request,
                responseContent =>
                {
                    return new ServiceResponse()
                    {
                        WasSuccessful = successCondition(responseContent)
                    };
                },
                cancellationToken);
        }

        /// <summary>
        /// The processor ignores the body text, so the outcome depends only on the status and on
        /// the send succeeding.
        /// </summary>
        async private Task<ServiceResponse> RequestWithNoResponse(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return await RequestWithCustomResponseProcessing(request,
                responseContent =>
                {
                    return new ServiceResponse()
                    {
                        WasSuccessful = true
                    };
                },
                cancellationToken);
        }

        /// <summary>
        /// Exceptions thrown by the processor itself are caught here too and returned as an
        /// exception-configured S.
        /// </summary>
        async private Task<S> RequestWithCustomResponseProcessing<S>(HttpRequestMessage request, Func<string, S> processor, CancellationToken cancellationToken) where S : ServiceResponse, new()
        {
            string responseContent = null;
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
                S error = await TryToExtractError<S>(response);
                if (error != null)
                    return error;
                OnResponse(response);
                responseContent = await response.Content.ReadAsStringAsync();
                if (ShowPayloads)
                    Console.WriteLine($"Payload: {responseContent}");
                // The processor builds the response object on its own, so this path sets no status
                // fields beyond what the processor sets.
                return processor(responseContent);
            }
            catch (Exception exception)
            {
                if (exception is TimeoutException)
                    return (S)new S().ConfigureAsTimeout();

                // Track Error
                TrackError(exception, request.RequestUri.AbsolutePath, request.ToString(), responseContent);

                // Return Error
                return (S)new S().ConfigureErrorWithException(exception);
            }
        }

        /// <summary>
        /// A 404 body stream is returned just like a success, and a timeout, a cancellation or a
        /// network error all give null, so callers cannot tell these apart.
        /// </summary>
        async private Task<Stream> RequestWithStreamResponse(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a 2xx status so that callers carry on parsing. Otherwise it returns a
        /// failed T built from the status code and, where possible, a message. Example: a 400
        /// response with body {"Message":"Bad input"} gives WasSuccessful false, HttpStatusCode 400
        /// and Message "Bad input".
        /// </summary>
        async private Task<T> TryToExtractError<T>(HttpResponseMessage response) where T : ServiceResponse, new()
        {
            if (!response.IsSuccessStatusCode)
            {
                string errorResponse = await response.Content.ReadAsStringAsync();
                if (ShowPayloads)
                    Console.WriteLine($"Error Payload: {errorResponse}");

                // Standard Handling
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    OnSessionExpired?.Invoke(this, null);

                if (!string.IsNullOrEmpty(errorResponse))
                {
                    try
                    {
                        // If the body is not JSON, such as an HTML error page, or parses to null
                        // so that .Message throws, the empty catch falls through to a response
                        // with the status code and no message.
                        ServiceResponseFailureData objectReturned = JsonConvert.DeserializeObject<ServiceResponseFailureData>(errorResponse, GetJsonSerializerSettings());
                        return (T)new T().ConfigureErrorWithHttpStatusCode(response.StatusCode, objectReturned.Message);
                    }
                    catch { }
                }
                return (T)new T().ConfigureErrorWithHttpStatusCode(response.StatusCode);
            }
            // Null is the signal that the response succeeded.
            return null;
        }


        #endregion

        #region Tracking

        private void TrackError(Exception exception, string url, string request, string response)
        {
        }

        #endregion
    }
}
