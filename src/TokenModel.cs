/*
 * Holds a token and its expiry time, both as plain strings.
 */
using System.Net.Http;
 

namespace ZenvoZa
{
    public class TokenModel
    {
        public string token { get; set; }
        public string expiresAt { get; set; }
        
    }
}
