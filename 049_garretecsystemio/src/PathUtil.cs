namespace garretec.system.io;

public static class PathUtil
{
    /// <summary>
    /// Replaces each character a file name may not hold with '_'.
    /// </summary>
    public static string SanitizeFilename(string filename)
    {
        return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
    }
}
