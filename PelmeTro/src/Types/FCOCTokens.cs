namespace PelmeTro.Types
{
    /// <summary>
    /// OAuth tokens of the logged user; the constructor's parameter names let Newtonsoft read them back.
    /// </summary>
    public class FCOCTokens
    {
        public FCOCTokens(string accessToken, string? refreshToken, DateTime expirationTime)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpirationTime = expirationTime;
        }

        public string AccessToken { get; }

        public string? RefreshToken { get; }

        /// <summary>
        /// Expiration of the access token, UTC.
        /// </summary>
        public DateTime ExpirationTime { get; }
    }
}
