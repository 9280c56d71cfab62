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

        public async Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload)
        {
            // Reads the key, secret and session token straight from credentials, so credentials
            // must not be null.
            var result = await LambdaInvoker.InvokeLambdaFunctionAsync(
                    credentials.AccessKeyId,
                    credentials.SecretAccessKey,
                    credentials.SessionToken,
                    REGION,
                    apiFunction,
                    payload
                    );

            // JsonPayload holds the body the function returned.
            return new InvokeResponse {
                        Code = 0,
                        Message = "Success",
                        JsonPayload = result};
        }
    }
}
