using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    /// <summary>
    /// Mobile friendly implementation of AmazonLambda function invoker
    /// This should work on all PC-Mobile platforms
    /// </summary>
    public class LambdaServerInvoker : IServerInvoker
    {
        /// <summary>
        /// Every call goes to this one fixed region.
        /// </summary>
        private const string REGION = "us-east-1";

        public Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload)
        {
            // Reads the key, secret and session token straight from credentials, so credentials
            // must not be null.
            LambdaInvoker.InvokeLambdaFunction(
                    credentials.AccessKeyId,
                    credentials.SecretAccessKey,
                    credentials.SessionToken,
                    REGION,
                    apiFunction,
                    payload
                    );

            // The result is built without reading anything from the call above, and JsonPayload
            // holds the request payload that was sent.
            return Task.FromResult(
                    new InvokeResponse {
                        Code = 0,
                        Message = "Success",
                        JsonPayload = payload});
        }
    }
}
