/*
 * Sends HTTP requests to a remote service and turns each reply into a result object instead of
 * throwing. Each call creates its own HttpClient, sets a bearer token header, builds the target
 * address with BuildRequestUri and sends the request. On a success status the JSON body is
 * deserialized; on a failure status or a caught exception no body is read. Either way the result
 * goes through PopulateHttpResult, which fills in the status, address, reason and error text. The
 * file helpers report back differently: the async download returns a bool, the WebClient ones
 * return an error string that is empty on success, and the stream getter lets exceptions reach the
 * caller. The only shared state is the media type constant.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class ZalvalorHttpClient : IZalvalorHttpClient
    {
        /// <summary>
        /// Used both as the request body's content type and as the single Accept value, so every
        /// JSON call asks for and sends the same media type.
        /// </summary>
        private const string DefaultMediaType = "application/json";

        private static Uri BuildRequestUri(string serviceBaseAddress, string uri, string queryString)
        {
            var uribuilder = new UriBuilder(serviceBaseAddress) { Path = uri, Query = queryString };
            return uribuilder.Uri;
        }

        /// <summary>
        /// Res must be reachable through an "as HttpResponse" cast and must have a public
        /// parameterless constructor. Otherwise the cast yields null or the instance creation
        /// fails.
        /// </summary>
        private Res PopulateHttpResult<Res>(Res result, HttpStatusCode statusCode,
            string requestUri, string reasonPhrase)
        {
            // Error branches pass default(Res), which is null for a class, and a body of "null"
            // also deserializes to null. Either way the caller still gets an object to read the
            // status from.
            if (result == null) result = Activator.CreateInstance<Res>();

            var httpResult = result as HttpResponse;
            httpResult.HttpStatusCode = statusCode;
            httpResult.RequestUri = requestUri;
            httpResult.ResponsePhrase = reasonPhrase;
            httpResult.ErrorMessage = !string.IsNullOrWhiteSpace(reasonPhrase)
                ? "Error [ " + reasonPhrase + " ] on sending request " + requestUri
                : string.Empty;

            return result;
        }

        public async Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri,
            string queryString, Req payload, string oauthBearerToken)
        {
            // Serialization and content creation happen before the try block, so a payload that
            // Json.NET cannot serialize throws to the caller rather than becoming a 500 result.
            string dataToSend = JsonConvert.SerializeObject(payload);
            var content = new StringContent(dataToSend, Encoding.UTF8, DefaultMediaType);

            using (var httpClient = new HttpClient())
            {
                // This header is set on the client's default headers, and each method uses a fresh
                // client, so the token only ever applies to this one request.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                // The address is built outside the try block, so a malformed base address throws
                // to the caller. The catch block also needs requestUri to be set before it can
                // report it.
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, queryString);

                try
                {
                    var request = new HttpRequestMessage();
                    request.Content = content;
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Post;
                    // The Accept header is added per request, while Content-Type comes from the
                    // StringContent created above.
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    // No cancellation token is passed. This overload relies on HttpClient's
                    // default timeout, and hitting it raises an exception that the catch below
                    // turns into a 500 result.
                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string receivedData = await response.Content.ReadAsStringAsync();
                        // A deserialization failure on a success status is also caught below. The
                        // caller then sees InternalServerError with the Json.NET message, even
                        // though the server answered with 2xx.
                        Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(Res), response.StatusCode, requestUri.ToString(),
                                    response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    // Every exception, whether from the network, a timeout, reading the body or
                    // parsing it, is reported as InternalServerError with the exception message as
                    // the reason. That reason then feeds the "Error [ ... ]" text.
                    return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as the query-string overload, but with no query and a caller-chosen timeout on
        /// the client.
        /// </summary>
        public async Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri,
            Req payload, string oauthBearerToken, TimeSpan timeout)
        {
            string dataToSend = JsonConvert.SerializeObject(payload);
            var content = new StringContent(dataToSend, Encoding.UTF8, DefaultMediaType);

            // When this timeout expires, SendAsync throws. The catch below turns that into a 500
            // result carrying the exception message, so a timeout never reaches the caller as an
            // exception.
            using (var httpClient = new HttpClient { Timeout = timeout })
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, string.Empty);

                try
                {
                    var request = new HttpRequestMessage();
                    request.Content = content;
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Post;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string receivedData = await response.Content.ReadAsStringAsync();
                        Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(Res), response.StatusCode, requestUri.ToString(),
                                    response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow again, with no query string and the client's default timeout.
        /// </summary>
        public async Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken)
        {
            string dataToSend = JsonConvert.SerializeObject(payload);
            var content = new StringContent(dataToSend, Encoding.UTF8, DefaultMediaType);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, string.Empty);

                try
                {
                    var request = new HttpRequestMessage();
                    request.Content = content;
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Post;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string receivedData = await response.Content.ReadAsStringAsync();
                        Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(Res), response.StatusCode, requestUri.ToString(),
                                    response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the payload's public properties as a query string and returns the raw body text,
        /// not a deserialized object.
        /// </summary>
        public async Task<StringResponse> GetStringAsync<Req>(string serviceBaseAddress, string uri, Req payload,
            string oauthBearerToken)
        {
            var requestParameters = new NameValueCollection();
            // Reflection reads each public property; a null value becomes an empty string. A null
            // payload throws here, before the try block, so it reaches the caller.
            payload.GetType().GetProperties().ToList().ForEach(
                pi =>
                    requestParameters.Add(pi.Name,
                        (pi.GetValue(payload, null) ?? string.Empty).ToString()));

            // Only the values are URL-encoded, not the names. For example, {Id = 5, Name = "a b"}
            // becomes "Id=5&Name=a+b". The pair order follows GetProperties, which the code does
            // not fix.
            var collection = requestParameters.AllKeys.Select(key
                => string.Format("{0}={1}", key, WebUtility.UrlEncode(requestParameters[key]))).ToList();

            var query = string.Join("&", collection);

            // An infinite timeout means this call waits as long as the server takes, and this
            // method takes no cancellation token.
            using (var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, query);

                try
                {
                    var request = new HttpRequestMessage();
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Get;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var receivedData = await response.Content.ReadAsStringAsync();
                        // The null check guarantees that Response is never null on the success
                        // path.
                        var result = new StringResponse { Response = receivedData ?? string.Empty };

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(StringResponse), response.StatusCode, requestUri.ToString(), response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(StringResponse), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Posts JSON like PostAsync but returns the body text unparsed. It uses an infinite
        /// timeout, like GetStringAsync.
        /// </summary>
        public async Task<StringResponse> PostStringAsync<Req>(string serviceBaseAddress, string uri, Req payload,
            string oauthBearerToken)
        {
            string dataToSend = JsonConvert.SerializeObject(payload);
            var content = new StringContent(dataToSend, Encoding.UTF8, DefaultMediaType);

            using (var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, string.Empty);

                try
                {
                    var request = new HttpRequestMessage();
                    request.Content = content;
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Post;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var receivedData = await response.Content.ReadAsStringAsync();
                        var result = new StringResponse { Response = receivedData ?? string.Empty };

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(StringResponse), response.StatusCode, requestUri.ToString(), response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(StringResponse), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the same property-based query string as GetStringAsync, but deserializes the JSON
        /// reply into Res and uses the client's default timeout.
        /// </summary>
        public async Task<Res> GetAsync<Res, Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken)
        {
            var requestParameters = new NameValueCollection();
            payload.GetType().GetProperties().ToList().ForEach(
                pi =>
                    requestParameters.Add(pi.Name,
                        (pi.GetValue(payload, null) ?? string.Empty).ToString()));

            var collection = requestParameters.AllKeys.Select(key
                => string.Format("{0}={1}", key, WebUtility.UrlEncode(requestParameters[key]))).ToList();

            var query = string.Join("&", collection);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
                var requestUri = BuildRequestUri(serviceBaseAddress, uri, query);

                try
                {
                    var request = new HttpRequestMessage();
                    request.RequestUri = requestUri;
                    request.Method = HttpMethod.Get;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultMediaType));

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string receivedData = await response.Content.ReadAsStringAsync();
                        Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(Res), response.StatusCode, requestUri.ToString(),
                                    response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes a complete endpoint address rather than base plus path, so BuildRequestUri is not
        /// used and the address is reported exactly as given.
        /// </summary>
        public async Task<Res> PostWithFileAsync<Res>(string postEndPointUri, Stream fileStream, string oauthBearerToken)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);

                using (var content = new MultipartFormDataContent())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, postEndPointUri);
                    // Rewinding lets a stream that was just written be sent from its start. It
                    // requires a seekable stream, and because it sits outside the try block, a
                    // non-seekable stream throws to the caller.
                    fileStream.Position = 0;
                    // The upload goes out as a single multipart part, with both the form field
                    // name and the file name set to "file". No Accept header is added here.
                    content.Add(new StreamContent(fileStream), "file", "file");
                    request.Content = content;

                    try
                    {
                        var response = await httpClient.SendAsync(request);
                        if (response.IsSuccessStatusCode)
                        {
                            string receivedData = await response.Content.ReadAsStringAsync();
                            Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                            return PopulateHttpResult(result, response.StatusCode, postEndPointUri, string.Empty);
                        }

                        return PopulateHttpResult(default(Res), response.StatusCode, postEndPointUri,
                                    response.ReasonPhrase);
                    }
                    catch (Exception ex)
                    {
                        return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, postEndPointUri,
                                ex.Message);
                    }
                }
            }
        }

        public async Task<bool> DownloadFileAsync(string resourceUri, string fileDownloadPath)
        {
            // FileMode.Create creates or truncates the target before any request is made. A failed
            // download therefore leaves an empty or partial file behind instead of the old
            // contents.
            using (var fileStream = new FileStream(fileDownloadPath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                {
                    // Clearing Accept and setting no Authorization header means this download
                    // sends neither.
                    httpClient.DefaultRequestHeaders.Accept.Clear();

                    var request = new HttpRequestMessage(HttpMethod.Get, resourceUri);

                    try
                    {
                        var response = await httpClient.SendAsync(request);
                        if (response.IsSuccessStatusCode)
                        {
                            var contentStream = await response.Content.ReadAsStreamAsync();
                            // The copy is synchronous inside the async method. Its exceptions
                            // still land in the catch below and produce false.
                            contentStream.CopyTo(fileStream);
                            return true;
                        }

                        return false;
                    }
                    catch
                    {
                        // Any exception, including one thrown while copying, yields false with no
                        // detail. An error opening the file happens before the try and still
                        // throws.
                        return false;
                    }
                }
            }
        }

        public async Task<Res> DeleteAsync<Res>(string serviceBaseAddress, string uri, string oauthBearerToken)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);

                var requestUri = BuildRequestUri(serviceBaseAddress, uri, string.Empty);

                try
                {
                    // Uses HttpClient's own DELETE helper, so no Accept header is sent. The JSON
                    // reply is still deserialized into Res.
                    var response = await httpClient.DeleteAsync(requestUri);
                    if (response.IsSuccessStatusCode)
                    {
                        string receivedData = await response.Content.ReadAsStringAsync();
                        Res result = JsonConvert.DeserializeObject<Res>(receivedData);

                        return PopulateHttpResult(result, response.StatusCode, requestUri.ToString(), string.Empty);
                    }

                    return PopulateHttpResult(default(Res), response.StatusCode, requestUri.ToString(),
                        response.ReasonPhrase);
                }
                catch (Exception ex)
                {
                    return PopulateHttpResult(default(Res), HttpStatusCode.InternalServerError, requestUri.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Synchronous download through WebClient with no auth header. Success returns an empty
        /// string; failure returns the exception message.
        /// </summary>
        public string GetFile(string resourceUri, string fileDownloadPath)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(resourceUri, fileDownloadPath);
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                // The message is both written to the console and returned. The PutFile overloads
                // only return it.
                Console.WriteLine(e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Uploads the whole stream in one PUT with no auth header. An empty return means success;
        /// otherwise the exception message is returned.
        /// </summary>
        public string PutFile(string resourceUri, Stream fileStream)
        {
            try
            {
                // Inside the try block, so a non-seekable stream comes back as a returned message
                // rather than an exception.
                fileStream.Position = 0;

                using (WebClient client = new WebClient())
                {
                    // The stream is read fully into a byte array first, so memory use grows with
                    // the size of the upload.
                    client.UploadData(resourceUri, "PUT", ReadFully(fileStream));
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Same as the other PutFile, but sends the given Content-Type by handing WebClient a
        /// prepared header collection.
        /// </summary>
        public string PutFile(string resourceUri, Stream fileStream, string contentType)
        {
            try
            {
                fileStream.Position = 0;

                WebHeaderCollection webHeaderCollection = new WebHeaderCollection();
                webHeaderCollection.Add("Content-Type", contentType);

                using (WebClient client = new WebClient { Headers = webHeaderCollection })
                {
                    client.UploadData(resourceUri, "PUT", ReadFully(fileStream));
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Copies from the stream's current position until Read returns 0, in chunks of at most 16
        /// KB. For example, a 40 KB stream is read as 16 + 16 + 8 KB and then stops on the zero
        /// read.
        /// </summary>
        private static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public async Task<Stream> GetResourceStream(string uri, string oauthBearerToken = "")
        {
            // The client is not disposed here, since that could cut off the unbuffered stream that
            // the caller reads; disposing the stream releases the connection.
            var httpClient = new HttpClient();
            // The Authorization header is only set for a non-blank token, so the default empty
            // value sends an anonymous request.
            if (!string.IsNullOrWhiteSpace(oauthBearerToken))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauthBearerToken);
            }

            // Unlike the other methods, nothing is caught here. A failure status or network error
            // surfaces as an exception from GetStreamAsync instead of as a result object.
            return await httpClient.GetStreamAsync(uri);
        }
    }
}
