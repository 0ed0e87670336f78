using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using ZenmeRel.Interfaces;

namespace PelmeTro.Interfaces
{
    /// <summary>
    /// THEye server API interface description - must be inherited by chidren classes
    /// </summary>
    internal interface FCOIServerApi
    {
        /// <summary>
        /// Do the GET server API call
        /// </summary>
        /// <typeparam name="T">The result type (expected format)</typeparam>
        /// <param name="szApiUri">The API URI to reach</param>
        /// <param name="szUriPostfix">The URI to attach after the API URI</param>
        /// <param name="oCt">The cancellation token</param>
        /// <param name="nExpDelay">Backoff delay time</param>
        /// <returns>Tuple of (operation success, parsed API response)</returns>
        public Task<(bool status, T result)> GetAsync<T>(string szApiUri, string szUriPostfix, CancellationToken oCt, int nExpDelay)
            where T : class;

        /// <summary>
        /// Do the PUT server API call
        /// </summary>
        /// <typeparam name="T">The result type (expected format)</typeparam>
        /// <param name="szApiUri">The API URI to reach</param>
        /// <param name="szUriPostfix">The URI to attach after the API URI</param>
        /// <param name="oPutObject">The object into HTTP body</param>
        /// <param name="oCt">The cancellation token</param>
        /// <returns>Tuple of (operation success, parsed API response)</returns>
        public Task<(bool status, T result)> PutAsync<T>(string szApiUri, string szUriPostfix, object oPutObject, CancellationToken oCt)
            where T : class;

        /// <summary>
        /// Do the POST server API call
        /// </summary>
        /// <typeparam name="T">The result type (expected format)</typeparam>
        /// <param name="szApiUri">The API URI to reach</param>
        /// <param name="szUriPostfix">The URI to attach after the API URI</param>
        /// <param name="oPostObject">The object into HTTP body</param>
        /// <param name="oCt">The cancellation token</param>
        /// <returns>Tuple of (operation success, parsed API response)</returns>
        public Task<(bool status, T result)> PostAsync<T>(string szApiUri, string szUriPostfix, object oPostObject, CancellationToken oCt)
            where T : class;

        /// <summary>
        /// API URI getter and setter
        /// </summary>
        public static Uri ApiUri { get; set; }

        /// <summary>
        /// Connectivity object
        /// </summary>
        public static FCOIConnectivity Connectivity { get; set; }
    }
}
