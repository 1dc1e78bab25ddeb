namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Interface for working with a Google Cloud Storage filesystem.
    /// </summary>
    public interface IGoogleFileSystem : IFileSystem
    {
        /// <summary>
        /// Sets the credentials and configuration for Google Storage.
        /// </summary>
        /// <param name="credential">Google credential object.</param>
        /// <param name="configuration">Google configuration object.</param>
        public void Credentials(GoogleCredential credential, GoogleConfiguration? configuration = null);
    }
}
