namespace garretec.cloud.io.Win;

/// <summary>
/// FileSystem operations on the local disk.
/// </summary>
public interface IWinFileSystem : IFileSystem
{
}
