/*
 * HTTP client for calling the other services: typed post, get and delete that take a service base
 * address, a relative URI and a bearer token, string-returning variants, file upload, download and
 * put, and raw resource streams.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    public interface IZalvalorHttpClient
    {
        Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken);
        Task<Res> GetAsync<Res, Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken);
        Task<Res> PostWithFileAsync<Res>(string postEndPointUri, Stream fileStream, string oauthBearerToken);
        Task<bool> DownloadFileAsync(string resourceUri, string fileDownloadPath);
        Task<Res> DeleteAsync<Res>(string serviceBaseAddress, string uri, string oauthBearerToken);
        /// <summary>
        /// Adds a separate query string alongside the payload.
        /// </summary>
        Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri, string queryString, Req payload, string oauthBearerToken);
        Task<StringResponse> GetStringAsync<Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken);
        Task<StringResponse> PostStringAsync<Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken);
        /// <summary>
        /// Same as the four-argument PostAsync but with a caller-chosen timeout for this request.
        /// </summary>
        Task<Res> PostAsync<Res, Req>(string serviceBaseAddress, string uri, Req payload, string oauthBearerToken, TimeSpan timeout);
        string GetFile(string resourceUri, string fileDownloadPath);
        string PutFile(string resourceUri, Stream fileStream);
        string PutFile(string resourceUri, Stream fileStream, string contentType);
        /// <summary>
        /// The bearer token defaults to an empty string, so it may be left out.
        /// </summary>
        Task<Stream> GetResourceStream(string uri, string oauthBearerToken = "");
    }
}
