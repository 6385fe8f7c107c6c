/*
 * Request body pairing an account email and password with a verification code.
 */
namespace Protocol
{
    public class ChangePasswordRequest
    {
        public string email { get; set; }
        public string password { get; set; }
        public string verificationCode { get; set; }
    }
}
