namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Path rules for Amazon S3 paths (S3://bucket/key, S3:bucket:key).
    /// </summary>
    public interface IS3Path : IPath
    {
    }
}
