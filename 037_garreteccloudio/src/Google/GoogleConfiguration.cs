/*
 * Empty settings type for Google storage; it holds no members and its constructor does nothing.
 */
namespace garretec.cloud.io.Google
{
    public class GoogleConfiguration
    {
        public GoogleConfiguration()
        {
        }
    }
}
