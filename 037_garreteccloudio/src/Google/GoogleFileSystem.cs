namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Hands out the Google directory, file and path parts as one file system.
    /// </summary>
    public class GoogleFileSystem : IGoogleFileSystem
    {
        private readonly IGoogleDirectory _fileSystemDirectory;
        private readonly IGoogleFile _fileSystemFile;
        private readonly IGooglePath _fileSystemPath;

        public GoogleFileSystem(IGoogleDirectory fileSystemDirectory, IGoogleFile fileSystemFile, IGooglePath fileSystemPath)
        {
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile = fileSystemFile;
            _fileSystemPath = fileSystemPath;
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
        {
            _fileSystemDirectory.Credentials(credential, configuration);
            _fileSystemFile.Credentials(credential, configuration);
        }

        public IDirectory Directory => _fileSystemDirectory;

        public IFile File => _fileSystemFile;

        public IPath Path => _fileSystemPath;
    }
}
