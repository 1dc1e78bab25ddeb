/*
 * Adds nothing to GoogleConfiguration; it is only a distinct subtype.
 */
namespace garretec.cloud.io.Google
{
    public class NullGoogleConfiguration : GoogleConfiguration
    {
    }
}
