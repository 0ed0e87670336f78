/*
 * Maps each server operation to a relative path and an HTTP verb, then hands the request to
 * FCOCServerApi.Current, which does the transport and JSON work. Both are lazy singletons: the
 * static ApiUri and Connectivity here must be set before Current is first read, and the
 * constructor copies them into FCOCServerApi before that singleton is built. Every call returns a
 * success flag with the deserialized body, or only the flag. Calls that need a signed-in user run
 * CheckAuthenticated first, which throws instead of returning false. GetApiVersionAsync and
 * GetUserInfoAsync also keep their results in properties.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelmeTro.APITypes;
using PelmeTro.Exceptions;
using PelmeTro.Types;
using PelmeTro.Interfaces;
using ZenmeRel.Interfaces;

namespace PelmeTro.Backend
{
    public class FCOCBackendService
    {
        /// <summary>
        /// Text of the service root. Each call prefixes it to the relative path with no separator
        /// added. The constructor also parses it into a Uri for FCOCServerApi, but because every
        /// call passes the current static value, a later change here still changes the request
        /// paths.
        /// </summary>
        public static string ApiUri { get; set; } = null;
        /// <summary>
        /// Copied into FCOCServerApi once, when the singleton is built, so assignments made after
        /// that point do not reach the transport.
        /// </summary>
        public static FCOIConnectivity Connectivity { get; set; } = null;
        /// <summary>
        /// Written only by GetUserInfoAsync, and stays null until that method has run once.
        /// </summary>
        public FCOCGetUserInfo UserInformation { get; private set; }

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode caches an exception thrown by the factory.
        /// If Current is read before the statics are set, every later read rethrows the same
        /// ArgumentException, even after the statics are assigned.
        /// </summary>
        private static readonly Lazy<FCOCBackendService> ms_oLazy = new(() => new FCOCBackendService());
        public static FCOCBackendService Current => ms_oLazy.Value;
        /// <summary>
        /// Stays empty until a GetApiVersionAsync call succeeds; a failed call leaves the previous
        /// value.
        /// </summary>
        public string ApiVersion { get; private set; } = string.Empty;

        /// <summary>
        /// Protected, so instances come only from Current or from a subclass; both statics are
        /// checked before anything is copied.
        /// </summary>
        protected FCOCBackendService()
        {
            if (ApiUri == null)
            {
                throw new ArgumentException("FCOCBackendService ApiUri parameter must be set before" +
                    "using lazy load.");
            }

            if (Connectivity == null)
            {
                throw new ArgumentException("FCOCBackendService Connectivity parameter must be set before" +
                                            "using lazy load.");
            }
            // Must happen before FCOCServerApi.Current is first read, because that constructor
            // throws when its own statics are still null.
            FCOCServerApi.Connectivity = Connectivity;
            // A relative or malformed ApiUri makes this throw UriFormatException, which the Lazy
            // then keeps like the checks above.
            FCOCServerApi.ApiUri = new Uri(ApiUri);
        }

        /// <summary>
        /// The empty postfix sends the request to ApiUri itself. There is no authentication check,
        /// so this works before sign-in.
        /// </summary>
        public async Task<(bool, FCOCApiInfo)> GetApiVersionAsync(CancellationToken oCt)
        {
            var (bSuccess, oResponse) = await GetAsync<FCOCApiInfo>(string.Empty, oCt);
            if (bSuccess)
            {
                ApiVersion = oResponse.api_version;
            }
            return (bSuccess, oResponse);
        }

        /// <summary>
        /// CheckAuthenticated throws FCOCNotAuthenticatedException before any network traffic, so
        /// callers get an exception rather than a false flag.
        /// </summary>
        public async Task<(bool, FCOCGetDevice)> GetDeviceAsync(string szDeviceID, CancellationToken oCt)
        {
            CheckAuthenticated();

            return await GetAsync<FCOCGetDevice>($"devices/{szDeviceID}/", oCt);
        }
        /// <summary>
        /// Uses the same path as PutFirmwareVersionAsync; only the body type differs, and only this
        /// variant requires authentication.
        /// </summary>
        public async Task<(bool, FCOCGetDevice)> PutDeviceAsync(string szDeviceID, FCOCPutDevice oUpdatedDevice, CancellationToken oCt)
        {
            CheckAuthenticated();

            return await PutAsync<FCOCGetDevice>($"devices/{szDeviceID}/", oUpdatedDevice, oCt);
        }

        /// <summary>
        /// No authentication check; only the status block of the answer is read.
        /// </summary>
        public async Task<(bool, FCOCHTTPStatusEmbedded)> PutFirmwareVersionAsync(FCOCPutFirmwareVersion oFWversion, string szDeviceID, CancellationToken oCt)
        {
            return await PutAsync<FCOCHTTPStatusEmbedded>($"devices/{szDeviceID}/", oFWversion, oCt);
        }

        /// <summary>
        /// Wraps the time id in a request body. The path has no trailing slash and is sent exactly
        /// as written, and no authentication check is made.
        /// </summary>
        public async Task<(bool, FCOCPutCheckSynchronizationAnswer)> PutDeviceCheckSynchronization(string szDeviceID, int nTimeId, CancellationToken oCt)
        {
            var oCheckSync = new FCOCPutCheckSynchronization { time_id = nTimeId };

            return await PutAsync<FCOCPutCheckSynchronizationAnswer>($"devices/{szDeviceID}/check-synchronization", oCheckSync, oCt);
        }

        /// <summary>
        /// The body is serialized with nulls omitted, so unset code fields are not sent.
        /// </summary>
        public async Task<(bool, FCOCGetDeviceToken)> PutComputeAccessTokenAsync(string szDeviceID, FCOCPutCode oConfCode,
                                                                  CancellationToken oCt)
        {
            CheckAuthenticated();
            return await PutAsync<FCOCGetDeviceToken>($"devices/{szDeviceID}/compute-access-token", oConfCode, oCt);
        }

        public async Task<(bool, FCOCGetDeviceToken)> PutComputeConfigurationTokenAsync(string szDeviceID,
                                                                         FCOCPutCode oConfCode,
                                                                         CancellationToken oCt)
        {
            CheckAuthenticated();
            return await PutAsync<FCOCGetDeviceToken>($"devices/{szDeviceID}/compute-configuration-token", oConfCode, oCt);
        }

        /// <summary>
        /// The two factory token variants skip CheckAuthenticated, unlike the access, configuration
        /// and lock token calls.
        /// </summary>
        public async Task<(bool, FCOCGetDeviceToken)> PutComputeFactoryAccessTokenAsync(string szDeviceID,
                                                                         FCOCPutCode oConfCode,
                                                                         CancellationToken oCt)
        {
            return await PutAsync<FCOCGetDeviceToken>($"devices/{szDeviceID}/compute-factory-access-token", oConfCode, oCt);
        }

        public async Task<(bool, FCOCGetDeviceToken)> PutComputeFactoryConfigurationTokenAsync(string szDeviceID,
                                                                                FCOCPutCode oConfCode,
                                                                                CancellationToken oCt)
        {
            return await PutAsync<FCOCGetDeviceToken>($"devices/{szDeviceID}/compute-factory-configuration-token", oConfCode, oCt);
        }

        public async Task<(bool, FCOCGetDeviceToken)> PutComputeLockTokenAsync(string szDeviceID, FCOCPutCode oLockCode, CancellationToken oCt)
        {
            CheckAuthenticated();
            return await PutAsync<FCOCGetDeviceToken>($"devices/{szDeviceID}/compute-lock-token", oLockCode, oCt);
        }

        /// <summary>
        /// No authentication check; the advertisements object is sent to the devices-data path of
        /// the given device.
        /// </summary>
        public async Task<(bool, FCOCHTTPStatusEmbedded)> PutDevicesAdvertisementsAsync(FCOCPutDevicesAdvertisements oDevicesAdvertisements,
                                                                                         string szDeviceID, CancellationToken oCt)
        {
            return await PutAsync<FCOCHTTPStatusEmbedded>($"devices/{szDeviceID}/devices-data/", oDevicesAdvertisements, oCt);
        }

        /// <summary>
        /// CheckAuthenticated sits outside the try block, so a missing sign-in still throws. Any
        /// exception from the request itself becomes false, and the answer body is dropped.
        /// </summary>
        public async Task<bool> PutClaimOwnershipAsync(string szDeviceID, FCOCPutOwnDevice oOwnDevice, CancellationToken oCt)
        {
            CheckAuthenticated();

            try
            {
                var (bSuccess, _) = await PutAsync<FCOCHTTPStatusEmbedded>($"devices/{szDeviceID}/own", oOwnDevice, oCt);
                return bSuccess;
            }
            catch
            {
                return false;
            }
        }

        public async Task<(bool, FCOCGetOwnershipFactoryCode)> GetDeviceOwnershipFactoryCodeAsync(string szDeviceID, CancellationToken oCt)
        {
            CheckAuthenticated();

            return await GetAsync<FCOCGetOwnershipFactoryCode>($"devices/{szDeviceID}/ownership-factory-code/", oCt);
        }

        /// <summary>
        /// The empty string body serializes to a JSON string, two quote characters. Only the
        /// success flag is returned.
        /// </summary>
        public async Task<bool> PutReleaseOwnershipAsync(string szDeviceID, CancellationToken oCt)
        {
            CheckAuthenticated();

            return (await PutAsync<HttpResponseMessage>($"devices/{szDeviceID}/release", "", oCt)).Item1;
        }

        /// <summary>
        /// Readable without sign-in; per FCOCServerApi.GetAsync, a non-429 error still returns a
        /// deserialized body carrying the status.
        /// </summary>
        public async Task<(bool, FCOCGetDevicePublicInfo)> GetDevicePublicInfoAsync(string szDeviceID, CancellationToken oCt)
        {
            return await GetAsync<FCOCGetDevicePublicInfo>($"devices/{szDeviceID}/public-info/", oCt);
        }

        /// <summary>
        /// Despite its name, this sends a POST whose body is the encrypted code object.
        /// </summary>
        public async Task<(bool, FCOCGetServerCodeToken)> GetServerCodeTokenAsync(FCOCPostServerCodeEncrypted oECode,
                                                                   string szDeviceID, CancellationToken oCt)
        {
            return await PostAsync<FCOCGetServerCodeToken>($"devices/{szDeviceID}/token/", oECode, oCt);
        }

        /// <summary>
        /// The token is appended to the query string as given. On an HTTP error,
        /// FCOCServerApi.GetAsync logs the path with everything after '?' removed, so the token is
        /// not printed there.
        /// </summary>
        public async Task<(bool, FCOCGetFirmwareUpdateURL)> GetFirmwareUpdateDownloadURLAsync(string szGatewayAuthToken,
                                                                               string szDeviceID,
                                                                               CancellationToken oCt)
        {
            return await GetAsync<FCOCGetFirmwareUpdateURL>($"devices/{szDeviceID}/update-fw-version/" +
                                                           $"?id_token={szGatewayAuthToken}", oCt);
        }
        /// <summary>
        /// Only the success flag is returned; the answer body is not exposed.
        /// </summary>
        public async Task<bool> PostEDeviceInfoAsync(FCOCPostDeviceInfo oPostDeviceInfo, CancellationToken oCt)
        {
            return (await PostAsync<HttpResponseMessage>("device-info/", oPostDeviceInfo, oCt)).Item1;
        }

        public async Task<(bool, FCOCGetDevicesSpecifications)> GetDeviceSpecs(CancellationToken oCt)
        {
            return await GetAsync<FCOCGetDevicesSpecifications>("discovery/device-specifications/", oCt);
        }

        /// <summary>
        /// No authentication check; only the success flag of the status answer is returned.
        /// </summary>
        public async Task<bool> PutEncryptedDataAsync(FCOCPutELog oELog, CancellationToken oCt)
        {
            return (await PutAsync<FCOCHTTPStatusEmbedded>($"elog/", oELog, oCt)).Item1;
        }

        /// <summary>
        /// Needs sign-in, and posts an empty-string body because the server receives no input here.
        /// </summary>
        public async Task<(bool, FCOCPostOwnershipCodeAnswer)> PostOwnershipCodeAsync(CancellationToken oCt)
        {
            CheckAuthenticated();

            return await PostAsync<FCOCPostOwnershipCodeAnswer>("ownership-code/", "", oCt);
        }

        /// <summary>
        /// Virtual, so a subclass can replace it. UserInformation is assigned whatever came back,
        /// so after a failure it holds null or an error-body object whose status is the readable
        /// part.
        /// </summary>
        public virtual async Task<(bool, FCOCGetUserInfo)> GetUserInfoAsync(CancellationToken oCt)
        {
            CheckAuthenticated();
            var (bSuccess, oUserInfo) = await GetAsync<FCOCGetUserInfo>("profile/", oCt);
            UserInformation = oUserInfo;
            return (bSuccess, oUserInfo);
        }

        public async Task<(bool, FCOCGetUserInfo)> PutUserProfileAsync(FCOCPutUserInfo oUserInfo, CancellationToken oCt)
        {
            CheckAuthenticated();

            return await PutAsync<FCOCGetUserInfo>("profile/", oUserInfo, oCt);
        }

        /// <summary>
        /// No authentication check; the body is an empty JSON string.
        /// </summary>
        public async Task<(bool, FCOCPostSyncNonceAnswer)> PostSyncNonceAsync(CancellationToken oCt)
        {
            return await PostAsync<FCOCPostSyncNonceAnswer>("synchronization-nonce/", string.Empty, oCt);
        }

        public async Task<(bool, FCOCPostSyncTokenAnswer)> PostSyncCodeAsync(FCOCPostSyncCode oSyncCode, CancellationToken oCt)
        {
            return await PostAsync<FCOCPostSyncTokenAnswer>("synchronization-points/", oSyncCode, oCt);
        }

        /// <summary>
        /// Uses POST with an empty-string body despite the Get prefix in its name.
        /// </summary>
        public async Task<(bool, FCOCGetServerCode)> GetServerCodeAsync(CancellationToken oCt)
        {
            return await PostAsync<FCOCGetServerCode>("server-code-request/", string.Empty, oCt);
        }

        /// <summary>
        /// The three protected virtual helpers are the only route to FCOCServerApi, so overriding
        /// them in a subclass redirects every request this class makes.
        /// </summary>
        protected virtual async Task<(bool, T)> GetAsync<T>(string szPostfix, CancellationToken oCt) where T : class
        {
            return await FCOCServerApi.Current.GetAsync<T>(ApiUri, szPostfix, oCt);
        }
        protected virtual async Task<(bool, T)> PutAsync<T>(string szPostfix, object oPutObject, CancellationToken oCt) where T : class
        {
            return await FCOCServerApi.Current.PutAsync<T>(ApiUri, szPostfix, oPutObject, oCt);
        }

        protected virtual async Task<(bool, T)> PostAsync<T>(string szPostfix, object oPostObject, CancellationToken oCt) where T : class
        {
            return await FCOCServerApi.Current.PostAsync<T>(ApiUri, szPostfix, oPostObject, oCt);
        }

        /// <summary>
        /// Called before the request is built; the check reads FCOCAuthenticationManager.Current on
        /// every call.
        /// </summary>
        private void CheckAuthenticated()
        {
            if (!FCOCAuthenticationManager.Current.IsAuthenticated)
            {
                throw new FCOCNotAuthenticatedException();
            }
        }
    }
}
