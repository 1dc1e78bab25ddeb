namespace garretec.cloud.io.Win;

/// <summary>
/// Path operations on the local disk.
/// </summary>
public interface IWinPath : IPath
{
}
