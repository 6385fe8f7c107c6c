/*
 * Result holder pairing an ErrorCode value with an accompanying error message.
 */
namespace Protocol
{
    public class ChangePasswordResponse
    {
        public ErrorCode errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
