using PelmeTro.Interfaces;

namespace PelmeTro.Types
{
    /// <summary>
    /// The HTTP client the backend calls go through.
    /// </summary>
    public class FCOCHttpClientWrapper : HttpClient, FCOIHttpClientWrapper
    {
    }
}
