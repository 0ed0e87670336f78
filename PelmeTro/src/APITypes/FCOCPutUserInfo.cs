namespace PelmeTro.APITypes
{
    /// <summary>
    /// User profile fields to update.
    /// </summary>
    public class FCOCPutUserInfo
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string unicode_locale_id { get; set; }
    }
}
