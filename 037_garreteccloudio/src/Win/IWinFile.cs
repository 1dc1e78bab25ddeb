namespace garretec.cloud.io.Win;

/// <summary>
/// File operations on the local disk.
/// </summary>
public interface IWinFile : IFile
{
}
