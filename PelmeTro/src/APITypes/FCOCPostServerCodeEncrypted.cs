/*
 * Request body for GetServerCodeTokenAsync; a null status is left out when serialized.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostServerCodeEncrypted
    {
        public string encrypted_code { get; set; }

        public int key_id { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
