/*
 * Login result carrying a token and its tokenTime, plus an ErrorCode and message.
 */
using System;

namespace Protocol
{
    public class LoginResponse
    {
        public string token { get; set; }
        public DateTime tokenTime { get; set; }
        public ErrorCode errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
