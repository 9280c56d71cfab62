namespace quaritor.Neptune.Sync
{
    /// <summary>
    /// Platform credentials passed to IServerInvoker.Invoke; the key, secret and session token are
    /// read by LambdaServerInvoker.
    /// </summary>
    public class AccessCredentials
    {
        /// <summary>
        /// Generic holder for platform specific credentials
        /// </summary>
        public object Credentials { get; set; }

        /// <summary>
        /// Access to "Generic" temporary credentials holder
        /// </summary>
        public object TemporaryCredentials { get; set; }

        /// <summary>
        /// The Access key for the user is accessible here
        /// </summary>
        public string AccessKeyId { get; set; }

        /// <summary>
        /// The key to use to access
        /// </summary>
        public string SecretAccessKey { get; set; }

        /// <summary>
        /// A session token for platforms
        /// </summary>
        public string SessionToken { get; set; }

        /// <summary>
        /// Defaults to empty rather than null, unlike the other strings.
        /// </summary>
        public string IdentityId { get; set; } = string.Empty;
        /// <summary>
        /// Gets a generic credentials object for any platform
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T CredentialsAs<T>()
        {
            // A direct cast: throws InvalidCastException when Credentials holds another type, and
            // throws when Credentials is null and T is a value type.
            return ( T ) Credentials;
        }

        /// <summary>
        /// Gets a generic temporary credentials object for any platform
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T TemporaryCredentialsAs<T>()
        {
            // Same cast rules as CredentialsAs, applied to TemporaryCredentials.
            return ( T ) TemporaryCredentials;
        }
    }
}
