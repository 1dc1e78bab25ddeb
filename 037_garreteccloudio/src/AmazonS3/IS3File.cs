namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Defines file operations.
    /// </summary>
    public interface IS3File : IFile
    {
        #region Settings
        /// <summary>
        /// Sets the Amazon S3 credential and configuration.
        /// </summary>
        /// <param name="credential">S3Credential</param>
        /// <param name="configuration">S3Configuration</param>
        public void Credentials(S3Credential credential, S3Configuration? configuration = null);

        #endregion
    }
}
