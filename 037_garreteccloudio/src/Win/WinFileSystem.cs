/*
 * Bundles one local directory, file and path object supplied by the caller and exposes them
 * through the general IDirectory, IFile and IPath interfaces; each property returns the same
 * stored instance every time.
 */
namespace garretec.cloud.io.Win;

public class WinFileSystem : IWinFileSystem
{
    private readonly IWinDirectory _fileSystemDirectory;
    private readonly IWinFile _fileSystemFile;
    private readonly IWinPath _fileSystemPath;

    public WinFileSystem(IWinDirectory fileSystemDirectory, IWinFile fileSystemFile, IWinPath fileSystemPath)
    {
        _fileSystemDirectory = fileSystemDirectory;
        _fileSystemFile = fileSystemFile;
        _fileSystemPath = fileSystemPath;
    }

    public IDirectory Directory
    {
        get { return _fileSystemDirectory; }
    }

    public IFile File
    {
        get { return _fileSystemFile; }
    }

    public IPath Path
    {
        get { return _fileSystemPath; }
    }
}
