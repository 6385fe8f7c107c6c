/*
 * Result holder with an ErrorCode, an error message and a tokenTime DateTime.
 */
using System;

namespace Protocol
{
    public class CheckTokenResponse
    {
        public ErrorCode errorCode { get; set; }
        public string errorMessage { get; set; }
        public DateTime tokenTime { get; set; }
    }


}
