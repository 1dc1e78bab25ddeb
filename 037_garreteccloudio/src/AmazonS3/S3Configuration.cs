/*
 * Holds S3 endpoint and timeout settings. The constructor presets the endpoint URL and sets both
 * timeouts to 300000 ms, which is five minutes.
 */
namespace garretec.cloud.io.AmazonS3
{
    public class NullS3Configuration : S3Configuration
    {
    }

    public class S3Configuration
    {
        public S3Configuration()
        {
            ServiceUrl = "https://s3.amazonaws.com"; // good for us-east-1; for other region, override
            ReadWriteTimeoutMs = 300000; // ms
            TimeoutMs = 300000; // ms
        }

        public string ServiceUrl { get; set; }
        public int ReadWriteTimeoutMs { get; set; }
        public int TimeoutMs { get; set; }
    }
}
