/*
 * Declares the HttpClient members the backend calls use. FCOCHttpClientWrapper, a plain HttpClient
 * subclass, meets it as it stands, and code written against this interface can be given another
 * implementation.
 */
using System.Net.Http.Headers;

namespace PelmeTro.Interfaces
{
    /// <summary>
    /// HTTP client used by the backend calls.
    /// </summary>
    public interface FCOIHttpClientWrapper
    {
        HttpRequestHeaders DefaultRequestHeaders { get; }

        Uri? BaseAddress { get; set; }

        Task<HttpResponseMessage> GetAsync(string? szRequestUri, CancellationToken oCt);

        Task<HttpResponseMessage> PutAsync(string? szRequestUri, HttpContent? oContent, CancellationToken oCt);

        Task<HttpResponseMessage> PostAsync(string? szRequestUri, HttpContent? oContent, CancellationToken oCt);
    }
}
