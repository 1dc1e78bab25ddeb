/*
 * Adds nothing; the command classes pass it as the initial Google credential.
 */
namespace garretec.cloud.io.Google
{
    public class NullGoogleCredential : GoogleCredential
    {
    }
}
