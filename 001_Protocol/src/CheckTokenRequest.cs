/*
 * Request body pairing an account email with a token string.
 */
namespace Protocol
{
    public class CheckTokenRequest
    {
        public string email { get; set; }
        public string token { get; set; }
    }
}
