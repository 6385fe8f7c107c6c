/*
 * Login request body holding an email, a password and a ClientType value.
 */
namespace Protocol
{
    public class LoginRequest
    {
        public string email { get; set; }
        public string password { get; set; }
        public ClientType clientType { get; set; }
    }
}
