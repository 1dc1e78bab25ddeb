namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Interface for performing operations against a Google Storage file.
    /// </summary>
    public interface IGoogleFile : IFile
    {
        /// <summary>
        /// Sets the credentials for a Google Storage file.
        /// </summary>
        /// <param name="credential">Google credential object.</param>
        /// <param name="configuration">Google configuration object.</param>
        public void Credentials(GoogleCredential credential, GoogleConfiguration? configuration = null);
    }
}
