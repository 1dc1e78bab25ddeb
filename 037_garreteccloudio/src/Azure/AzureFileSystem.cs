/*
 * Bundles the Azure directory, file and path helpers behind one object and exposes them as the
 * generic IDirectory, IFile and IPath views. The three helpers are injected and kept for the
 * object's lifetime.
 */
using garretec.cloud.io.Azure;
using System.IO;

namespace garretec.cloud.io.Azure
{
    public class AzureFileSystem : IAzureFileSystem
    {
        private readonly IAzureDirectory _fileSystemDirectory;
        private readonly IAzureFile _fileSystemFile;
        private readonly IAzurePath _fileSystemPath;

        public AzureFileSystem(IAzureDirectory fileSystemDirectory, IAzureFile fileSystemFile, IAzurePath fileSystemPath)
        {
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile = fileSystemFile;
            _fileSystemPath = fileSystemPath;
        }

        /// <summary>
        /// Only the directory and file helpers receive the credential and configuration. The path
        /// helper is not given them. A null configuration is passed on to both helpers as it is.
        /// </summary>
        public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
        {
            _fileSystemDirectory.Credentials(credential, configuration);
            _fileSystemFile.Credentials(credential, configuration);
        }

        public IDirectory Directory => _fileSystemDirectory;

        public IFile File => _fileSystemFile;

        public IPath Path => _fileSystemPath;
    }
}
