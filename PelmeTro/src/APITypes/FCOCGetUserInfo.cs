/*
 * Profile returned by GetUserInfoAsync and PutUserProfileAsync; GetUserInfoAsync also keeps the
 * latest result in UserInformation.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetUserInfo
    {
        public int id { get; set; }

        public string email { get; set; }

        public string first_name { get; set; }

        public string last_name { get; set; }

        public string unicode_locale_id { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
