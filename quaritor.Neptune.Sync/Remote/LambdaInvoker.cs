/*
 * Calls a Lambda function over HTTPS, signing each POST with Signature Version 4 from the given
 * credentials. The sync and async entry points build the same canonical request, string to sign
 * and Authorization header. They differ only in how the body is written and whether the response
 * body is returned. Hash, HmacSHA256, GetSignatureKey and ToHexString are the hashing helpers both
 * paths share.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    public class LambdaInvoker
    {
        /// <summary>
        /// The response is only logged. A WebException from reading the response is caught and
        /// logged, but exceptions while writing the body happen outside the try and reach the
        /// caller.
        /// </summary>
        public static void InvokeLambdaFunction(string accessKeyId, string secretAccessKey, string sessionToken, string region, string functionName, string payload)
        {
            var service = "lambda";
            var host = $"lambda.{region}.amazonaws.com";
            // The path after the host must match canonicalUri character for character, because the
            // signature covers it.
            var endpoint = $"https://{host}/2015-03-31/functions/{functionName}/invocations";

            // Create the request
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";

            // One clock reading feeds both the timestamp and the date stamp, so the two agree even
            // across midnight UTC.
            var t = DateTime.UtcNow;
            // T and Z are literals here, giving an eight-digit date, a T, a six-digit time and a
            // trailing Z.
            var amzDate = t.ToString("yyyyMMddTHHmmssZ");
            var dateStamp = t.ToString("yyyyMMdd");

            request.Headers["X-Amz-Date"] = amzDate;
            // The token header is sent only when a token is given. The same condition adds it to
            // the canonical headers and to the signed header list below, and all three must agree.
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers["X-Amz-Security-Token"] = sessionToken;
            }

            // Create the canonical request
            var canonicalUri = $"/2015-03-31/functions/{functionName}/invocations";
            // There is no query string, but its empty line still has to appear in the canonical
            // request.
            var canonicalQuerystring = "";
            // Header names are lowercase and sorted, and each entry ends in a newline;
            // x-amz-security-token sorts last, so appending it keeps the order.
            var canonicalHeaders = $"content-type:{request.ContentType}\nhost:{host}\nx-amz-date:{amzDate}\n";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                canonicalHeaders += $"x-amz-security-token:{sessionToken}\n";
            }
            // Names the same headers, in the same order, as canonicalHeaders.
            var signedHeaders = "content-type;host;x-amz-date";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                signedHeaders += ";x-amz-security-token";
            }
            // This is the lowercase hex SHA-256 of the UTF-8 body; an empty string yields the hash
            // of an empty body, matching a request that then writes nothing.
            var payloadHash = Hash(payload);

            // Because canonicalHeaders already ends in a newline, the next newline leaves the
            // blank line the format requires before the signed header list.
            var canonicalRequest = $"{request.Method}\n{canonicalUri}\n{canonicalQuerystring}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";

            // Create the string to sign
            var algorithm = "AWS4-HMAC-SHA256";
            var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
            // The scope ties the signature to this date, region and service, and the last line is
            // the hash of the whole canonical request.
            var stringToSign = $"{algorithm}\n{amzDate}\n{credentialScope}\n{Hash(canonicalRequest)}";

            // Create the signature
            var signingKey = GetSignatureKey(secretAccessKey, dateStamp, region, service);
            // The signature is the lowercase hex HMAC-SHA256 of the string to sign under the
            // derived key.
            var signature = ToHexString(HmacSHA256(stringToSign, signingKey));

            // Prepare the Authorization header
            var authorizationHeader = $"{algorithm} Credential={accessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";
            // All headers are set before the request stream is opened, because HttpWebRequest
            // rejects header changes once the body has started.
            request.Headers["Authorization"] = authorizationHeader;

            // Write the request body
            if (!string.IsNullOrEmpty(payload))
            {
                // Disposing the writer closes the request stream, which completes the body before
                // GetResponse is called.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(payload); // Ensure 'payload' is a valid JSON string
                }
            }

            // Get the response
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Logger.Debug($"Status Code: {response.StatusCode}");
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = reader.ReadToEnd();
                        Logger.Debug("Response Body:");
                        Logger.Debug(result);
                    }
                }
            }
            catch (WebException e)
            {
                Logger.Error($"Error: {e.Message}");
                // Response is set when the server replied with an error status; for failures such
                // as timeouts it is null, and only the message is logged.
                if (e.Response != null)
                {
                    using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        var errorResponse = reader.ReadToEnd();
                        Logger.Debug("Error Response:");
                        Logger.Debug(errorResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same signing as InvokeLambdaFunction. It returns the response body on success,
        /// the error body when the server replied with an error status, or an empty string when no
        /// reply arrived.
        /// </summary>
        public static async Task<string> InvokeLambdaFunctionAsync(string accessKeyId, string secretAccessKey, string sessionToken, string region, string functionName, string payload)
        {
            var service = "lambda";
            var host = $"lambda.{region}.amazonaws.com";
            var endpoint = $"https://{host}/2015-03-31/functions/{functionName}/invocations";
            var rString = "";

            // Create the request
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";

            var t = DateTime.UtcNow;
            var amzDate = t.ToString("yyyyMMddTHHmmssZ");
            var dateStamp = t.ToString("yyyyMMdd");

            request.Headers["X-Amz-Date"] = amzDate;
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers["X-Amz-Security-Token"] = sessionToken;
            }

            // Create the canonical request
            var canonicalUri = $"/2015-03-31/functions/{functionName}/invocations";
            var canonicalQuerystring = "";
            var canonicalHeaders = $"content-type:{request.ContentType}\nhost:{host}\nx-amz-date:{amzDate}\n";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                canonicalHeaders += $"x-amz-security-token:{sessionToken}\n";
            }
            var signedHeaders = "content-type;host;x-amz-date";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                signedHeaders += ";x-amz-security-token";
            }
            var payloadHash = Hash(payload);

            var canonicalRequest = $"{request.Method}\n{canonicalUri}\n{canonicalQuerystring}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";

            // Create the string to sign
            var algorithm = "AWS4-HMAC-SHA256";
            var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
            var stringToSign = $"{algorithm}\n{amzDate}\n{credentialScope}\n{Hash(canonicalRequest)}";

            // Create the signature
            var signingKey = GetSignatureKey(secretAccessKey, dateStamp, region, service);
            var signature = ToHexString(HmacSHA256(stringToSign, signingKey));

            // Prepare the Authorization header
            var authorizationHeader = $"{algorithm} Credential={accessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";
            request.Headers["Authorization"] = authorizationHeader;

            // Write the request body
            if (!string.IsNullOrEmpty(payload))
            {
                using (var requestStream = await request.GetRequestStreamAsync())
                using (var streamWriter = new StreamWriter(requestStream))
                {
                    await streamWriter.WriteAsync(payload); // Ensure 'payload' is a valid JSON string
                }
            }

            // Get the response
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    rString = await reader.ReadToEndAsync();
                    Logger.Debug($"Response Body: {rString}");
                }
            }
            catch (WebException e)
            {
                Logger.Error($"Error: {e.Message}");
                if (e.Response != null)
                {
                    using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        var errorResponse = await reader.ReadToEndAsync();
                        Logger.Debug("Error Response:");
                        Logger.Debug(errorResponse);
                        // The error body becomes the return value, so callers receive it in place
                        // of a result.
                        rString = errorResponse;
                    }
                }
            }
            return rString;
        }

        private static string Hash(string data)
        {
            using (var sha256 = SHA256.Create())
            {
                return ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        private static byte[] HmacSHA256(string data, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static byte[] GetSignatureKey(string secretKey, string dateStamp, string regionName, string serviceName)
        {
            // The key chain starts from "AWS4" plus the secret key, and each HMAC output keys the
            // next step: date, region, service, then the fixed "aws4_request".
            var kDate = HmacSHA256(dateStamp, Encoding.UTF8.GetBytes("AWS4" + secretKey));
            var kRegion = HmacSHA256(regionName, kDate);
            var kService = HmacSHA256(serviceName, kRegion);
            var kSigning = HmacSHA256("aws4_request", kService);
            return kSigning;
        }

        private static string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                // x2 gives two lowercase, zero-padded hex digits per byte, so 32 bytes become 64
                // characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

}
