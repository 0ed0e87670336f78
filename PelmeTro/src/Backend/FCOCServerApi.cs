/*
 * Sends GET, PUT and POST requests to the service and turns JSON answers into typed objects with
 * Newtonsoft.Json. Each verb follows the same path: ask Connectivity whether a connection exists,
 * have FCOCAuthenticationManager set the auth header on the one shared client, send the request,
 * then deserialize the body into T. Results come back as a success flag with the object, and
 * exceptions are caught and written to standard error, except for cancellations, which return
 * quietly. Only GetAsync retries: after a 429 answer, or a 2xx body that deserializes to null, it
 * waits for longer and longer periods until it succeeds or is cancelled. PUT and POST make a
 * single attempt.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using PelmeTro.APITypes;
using PelmeTro.Types;
using Newtonsoft.Json;
using ZenmeRel.Interfaces;
using PelmeTro.Interfaces;


namespace PelmeTro.Backend
{
    internal class FCOCServerApi : FCOIServerApi
    {
        /// <summary>
        /// Used only once, as the client's BaseAddress when the singleton is built; the request
        /// text itself comes from the szApiUri argument of each call.
        /// </summary>
        public static Uri ApiUri { get; set; } = null;

        /// <summary>
        /// Read on every call, so a later assignment takes effect on the next request.
        /// </summary>
        public static FCOIConnectivity Connectivity { get; set; } = null;

        /// <summary>
        /// One instance shared by every call; the auth header is set on this shared object before
        /// each request.
        /// </summary>
        private readonly FCOIHttpClientWrapper m_oApiClient;
        /// <summary>
        /// If the constructor throws because a static is unset, Lazy&lt;T&gt; caches that exception
        /// and rethrows it on every later read of Current.
        /// </summary>
        private static readonly Lazy<FCOCServerApi> ms_oLazy = new (() => new FCOCServerApi());
        public static FCOCServerApi Current => ms_oLazy.Value;

        /// <summary>
        /// Used only when serializing request bodies, so null properties are left out of what is
        /// sent; responses are read with default settings.
        /// </summary>
        private JsonSerializerSettings m_oJsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public FCOCServerApi()
        {
            if (ApiUri == null)
            {
                throw new ArgumentException("FCOCServerApi ApiUri parameter must be set before" +
                    " using lazy load.");
            }
            if (Connectivity == null)
            {
                throw new ArgumentException("FCOCServerApi Connectivity parameter must be set before" +
                                            " using lazy load.");
            }

            // Built once per singleton; BaseAddress is fixed here and does not follow later
            // changes to ApiUri.
            m_oApiClient = new FCOCHttpClientWrapper { BaseAddress = ApiUri};
        }

        /// <summary>
        /// The retry wait grows linearly with nExpDelay and has no upper bound, so an endless run
        /// of 429 answers keeps this loop going until oCt is cancelled.
        /// </summary>
        public async Task<(bool, T)> GetAsync<T>(string szApiUri, string szUriPostfix, CancellationToken oCt, int nExpDelay = 2000) where T : class
        {
            // With no connection, returns (false, null) before the auth header is touched.
            if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
            {
                return (false, null);
            }
            // Set once before the loop, so every retry reuses the same header value.
            await FCOCAuthenticationManager.Current.SetHeaderTokenAsync(m_oApiClient, oCt);
            int nWaitAttempts = 0;
            while (!oCt.IsCancellationRequested)
            {
                HttpResponseMessage oHttpResponseMessage;
                try
                {
                    // The full address is szApiUri followed directly by szUriPostfix; no slash is
                    // added between them.
                    oHttpResponseMessage = await m_oApiClient.GetAsync($"{szApiUri}{szUriPostfix}", oCt);
                }
                catch (Exception e)
                {
                    // Cancellation ends the call with (false, null) and is not logged; other
                    // failures are logged by message only.
                    if (!(e is TaskCanceledException || e is OperationCanceledException))
                    {
                        Console.Error.WriteLine($"GetAsync caught exception {e.Message}");
                    }
                    return (false, null);
                }
                
                if (oHttpResponseMessage.IsSuccessStatusCode)
                {
                    T oObj;
                    try
                    {
                        oObj = await TreatHttpResponseMessage<T>(oHttpResponseMessage, oCt);

                    }
                    catch (Exception e)
                    {
                        if (!(e is TaskCanceledException || e is OperationCanceledException))
                        {
                            Console.Error.WriteLine($"Could not treat json response, with exception {e.Message}");
                        }
                        return (false, null);
                    }

                    // A 2xx body that deserializes to null, such as an empty body, falls through
                    // to the wait and is requested again.
                    if (oObj != null)
                    {
                        return (true, oObj);
                    }
                }
                else if (oHttpResponseMessage.StatusCode != HttpStatusCode.TooManyRequests)
                {
                    // A non-429 error body is still deserialized as T so the caller can read the
                    // status fields. A body that is not JSON of that shape, such as an HTML error
                    // page, gives null.
                    T oResponse = null;
                    // Only JsonException is swallowed; any other exception thrown while reading or
                    // parsing the body propagates out of GetAsync.
                    try
                    {
                        oResponse = await TreatHttpResponseMessage<T>(oHttpResponseMessage, oCt);
                    }
                    catch (JsonException)
                    {
                    }
                    // Splitting on '?' drops the query string from the logged path, so
                    // "x/?id_token=t" is logged as "x/".
                    Console.Error.WriteLine($"Http Error while getting data from {szApiUri}{szUriPostfix?.Split('?')[0]}: " +
                                            $"{oHttpResponseMessage.StatusCode}");
                    Console.Error.WriteLine($"Response content:\n{await oHttpResponseMessage.Content.ReadAsStringAsync(oCt)}");
                    return (false, oResponse);
                }
                
                // Reached after a 429 or a null 2xx body. With the default 2000 ms, the waits are
                // 2000, 4000, then 6000 ms, and so on.
                nWaitAttempts++;
                try
                {
                    await Task.Delay(nWaitAttempts * nExpDelay, oCt);
                }
                catch
                {
                    // Task.Delay throws when oCt is cancelled during the wait, which ends the call
                    // here.
                    return (false, null);
                }
            }

            // Reached when cancellation is seen at the loop test, before another attempt is sent.
            return (false, null);
        }
        
        /// <summary>
        /// Makes a single attempt. Unlike GetAsync, error bodies are never deserialized, so callers
        /// get null on any failure.
        /// </summary>
        public async Task<(bool, T)> PutAsync<T>(string szApiUri, string szUriPostfix, object oPutObject, CancellationToken oCt) where T : class
        {
            if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
            {
                return (false, null);
            }

            await FCOCAuthenticationManager.Current.SetHeaderTokenAsync(m_oApiClient, oCt);

            HttpResponseMessage oHttpResponseMessage;
            try
            {
                // Serializing inside the try means a body that cannot be serialized also ends as
                // (false, null) with a logged exception.
                var oJsonContent = new StringContent(JsonConvert.SerializeObject(oPutObject, m_oJsonSettings), System.Text.Encoding.UTF8,
                                                    "application/json");
                oHttpResponseMessage = await m_oApiClient.PutAsync($"{szApiUri}{szUriPostfix}", oJsonContent, oCt);
            }
            catch (Exception e)
            {
                if (!(e is TaskCanceledException || e is OperationCanceledException))
                {
                    Console.Error.WriteLine($"PutAsync caught exception {e}");
                }
                return (false, null);
            }
            
            if (oHttpResponseMessage.IsSuccessStatusCode)
            {
                T oObj;
                try
                {
                    oObj = await TreatHttpResponseMessage<T>(oHttpResponseMessage, oCt);

                }
                catch(Exception e)
                {
                    if (!(e is TaskCanceledException || e is OperationCanceledException))
                    {
                        Console.Error.WriteLine($"Could not treat json response, with exception {e}");
                    }
                    return (false, null);
                }

                // A null result falls past this block to the error log below.
                if (oObj != null)
                {
                    return (true, oObj);
                }
            }
            
            // Reached for non-2xx answers and also for a 2xx whose body deserializes to null, so
            // the log can show a success status code.
            Console.Error.WriteLine($"Http Error while putting data to {szApiUri}{szUriPostfix}: {oHttpResponseMessage.StatusCode}");
            Console.Error.WriteLine($"Response content:\n{await oHttpResponseMessage.Content.ReadAsStringAsync(oCt)}");
            return (false, null);
        }

        /// <summary>
        /// Makes a single attempt, like PutAsync, but a 2xx answer with a null body is not logged.
        /// </summary>
        public async Task<(bool, T)> PostAsync<T>(string szApiUri, string szUriPostfix, object oPostObject, CancellationToken oCt) where T : class
        {
            if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
            {
                return (false, null);
            }
            await FCOCAuthenticationManager.Current.SetHeaderTokenAsync(m_oApiClient, oCt);

            HttpResponseMessage oHttpResponseMessage;
            try
            {
                var oJsonContent = new StringContent(JsonConvert.SerializeObject(oPostObject, m_oJsonSettings), System.Text.Encoding.UTF8,
                                                    "application/json");
                oHttpResponseMessage = await m_oApiClient.PostAsync($"{szApiUri}{szUriPostfix}", 
                                                                    oJsonContent,  oCt);
            }
            catch (Exception e)
            {
                if (!(e is TaskCanceledException || e is OperationCanceledException))
                {
                    Console.Error.WriteLine($"PostAsync caught exception {e}");
                }
                return (false, null);
            }
            
            if (oHttpResponseMessage.IsSuccessStatusCode)
            {
                T oObj;
                try
                {
                    oObj = await TreatHttpResponseMessage<T>(oHttpResponseMessage, oCt);

                }
                catch (Exception e)
                {
                    if (!(e is TaskCanceledException || e is OperationCanceledException))
                    {
                        Console.Error.WriteLine($"Could not treat json response, with exception {e}");
                    }
                    return (false, null);
                }

                if (oObj != null)
                {
                    return (true, oObj);
                }
            }
            else
            {
                // Only non-2xx answers are logged; the response content is read and printed as a
                // string.
                Console.Error.WriteLine($"Http Error while posting data to {szApiUri}{szUriPostfix}: " +
                                        $"{oHttpResponseMessage.StatusCode}");
                Console.Error.WriteLine($"Response content:\n{await oHttpResponseMessage.Content.ReadAsStringAsync(oCt)}");
            }

            // Shared exit for HTTP errors and for 2xx bodies that deserialize to null.
            return (false, null);
        }
        
        /// <summary>
        /// Reads the whole body as a string and deserializes it with default settings. An empty
        /// body gives null rather than an exception, and malformed JSON throws JsonException.
        /// </summary>
        private static async Task<T> TreatHttpResponseMessage<T>(HttpResponseMessage oHttpResponseMessage,
                                                                 CancellationToken oCt) where T : class
        {
            var szBody = await oHttpResponseMessage.Content.ReadAsStringAsync(oCt);
            return JsonConvert.DeserializeObject<T>(szBody);
        }
    }
}
