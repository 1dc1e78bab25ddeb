namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Path rules for Google Storage paths (GS://bucket/object, gs:bucket:object).
    /// </summary>
    public interface IGooglePath : IPath
    {
    }
}
