/*
 * Signs an outgoing HttpRequestMessage with HMAC-SHA256, keyed by the caller's access key. Sign
 * gathers a fresh GUID nonce, a Unix-seconds timestamp and a fixed user id, and hashes the body
 * with SHA256Hex. It joins these with the method and path into a newline-delimited string, signs
 * that with DoHmacHex, and attaches every value as an X- header. Both hash helpers encode text as
 * ASCII and return lowercase hex.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DalsaTec.Gaea.Engine.Utilities
{
    public static class HmacClientHelper
    {
        /// <summary>
        /// body is only hashed and never attached as request content, so the caller sets the
        /// request's content separately. The default empty string is hashed like any other body.
        /// </summary>
        public static void Sign(HttpRequestMessage request, string accessKey, string body = "")
        {
            // 1) generate nonce + timestamp + userId
            var nonce = Guid.NewGuid().ToString();
            // Whole seconds since the Unix epoch as decimal text, so two calls in the same second
            // share a timestamp and only the nonce tells them apart.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var userId = "default-user-id";

            // 2) hash the body
            var bodyHash = SHA256Hex(body);

            // 3) Build a canonical, newline-delimited string matching the server’s expectation.
            //    Format:
            //      METHOD
            //      PATH
            //      X-UserId     (all lowercase)
            //      X-Nonce
            //      X-Timestamp
            //      " SHA-256 hash of body"
            //    All on separate lines, separated by "\n".
            var method = request.Method.Method.ToUpperInvariant();
            // AbsolutePath leaves out the query string and fragment, so query parameters do not
            // enter the canonical string. A relative or null RequestUri makes this line throw.
            var path = request.RequestUri!.AbsolutePath;    // e.g. "/home" or "/api/licensing/initialize"

            // Only the first header label is lowercased; the others keep their casing. The string
            // ends with a newline after the body hash, so any change in casing, order or that
            // final newline gives a different signature.
            var canonicalString =
                method + "\n" +
                path + "\n" +
                "X-UserId".ToLowerInvariant() + "\n" + // "x-userid"
                userId + "\n" +       // e.g. "default-user-id"
                "X-Nonce" + "\n" +        // literally "X-Nonce"
                nonce + "\n" +             // e.g. GUID
                "X-Timestamp" + "\n" +           // literally "X-Timestamp"
                ts + "\n" +               // e.g. "1749754905"
                "X-Content-Sha256" + "\n" +      // literally "X-Content-Sha256"
                bodyHash + "\n"           // e.g. hex of body
                ;

            // 4) Compute HMAC over that canonical string
            var sigHex = DoHmacHex(canonicalString, accessKey);

            // 5) attach custom headers
            request.Headers.Add("X-UserId", userId);
            // Headers.Add appends, so signing the same request twice leaves two values under each
            // of these names.
            request.Headers.Add("X-Nonce", nonce);
            request.Headers.Add("X-Timestamp", ts);
            request.Headers.Add("X-Content-Sha256", bodyHash);
            request.Headers.Add("X-Signature", sigHex);
        }

        /// <summary>
        /// Key and data are both turned into bytes with ASCII. The 32-byte HMAC result becomes a
        /// 64-character lowercase hex string, two digits per byte via the x2 format.
        /// </summary>
        private static string DoHmacHex(string data, string key)
        {
            var keyBytes = Encoding.ASCII.GetBytes(key);
            var dataBytes = Encoding.ASCII.GetBytes(data);
            using var hmac = new HMACSHA256(keyBytes);
            var hash = hmac.ComputeHash(dataBytes);

            var hex = new StringBuilder();
            foreach (var b in hash)
            {
                hex.Append(b.ToString("x2"));
            }

            return hex.ToString();
        }

        /// <summary>
        /// Same hex encoding as DoHmacHex but unkeyed. For the default empty body it hashes zero
        /// bytes, so every bodyless request carries the same fixed hash.
        /// </summary>
        private static string SHA256Hex(string v)
        {
            using var sha256 = SHA256.Create();
            var inBytes = Encoding.ASCII.GetBytes(v);
            var outBytes = sha256.ComputeHash(inBytes);

            var hex = new StringBuilder();
            foreach (var b in outBytes)
            {
                hex.Append(b.ToString("x2"));
            }

            return hex.ToString();
        }
    }
}
