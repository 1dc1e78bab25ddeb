namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Interface for performing operations against a Google Storage directory.
    /// </summary>
    public interface IGoogleDirectory : IDirectory
    {
        /// <summary>
        /// Sets the credentials for a Google Storage directory.
        /// </summary>
        /// <param name="credential">Google credential object.</param>
        /// <param name="configuration">Google configuration object.</param>
        public void Credentials(GoogleCredential credential, GoogleConfiguration? configuration = null);
    }
}
