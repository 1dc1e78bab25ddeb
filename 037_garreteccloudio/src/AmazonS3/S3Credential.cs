namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Empty subclass for the no-credential case; its keys stay null.
    /// </summary>
    public class NullS3Credential : S3Credential
    {
    }

    public class S3Credential
    {
        public S3Credential()
        {
            // Starts empty rather than null, so callers can test it without a null check.
            DefaultBucket = "";
        }

        /// <summary>
        /// Account name for private access
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// Account key for private access
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Default bucket name
        /// </summary>
        public string DefaultBucket { get; set; }
    }
}
