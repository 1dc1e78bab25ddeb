using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Cloud
{
    /// <summary>
    /// Directory operations on every store; the store is picked from each path.
    /// </summary>
    public interface ICloudDirectory : IDirectory
    {
        void Credentials(S3Credential credential, S3Configuration configuration = null);

        void Credentials(AzureCredential credential, AzureConfiguration configuration = null);

        void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null);
    }
}
