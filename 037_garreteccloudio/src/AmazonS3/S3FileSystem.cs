/*
 * Groups an S3 directory, file and path implementation behind one IS3FileSystem object, and hands
 * credential setup on to the parts that talk to S3.
 */
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Program;

using Amazon.S3;
using Amazon.S3.Model;

using Newtonsoft.Json;

using System.IO;

namespace garretec.cloud.io.AmazonS3
{
    public class S3FileSystem : IS3FileSystem
    {
        private readonly IS3Directory _fileSystemDirectory;
        private readonly IS3File _fileSystemFile;
        private readonly IS3Path _fileSystemPath;

        /// <summary>
        /// The three parts are stored as given and exposed unchanged through the IFileSystem
        /// properties.
        /// </summary>
        public S3FileSystem(IS3Directory fileSystemDirectory, IS3File fileSystemFile, IS3Path fileSystemPath)
        {
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile      = fileSystemFile;
            _fileSystemPath      = fileSystemPath;
        }

        public IDirectory Directory => _fileSystemDirectory;
        public IFile      File      => _fileSystemFile;
        public IPath      Path      => _fileSystemPath;

        /// <summary>
        /// Passes the same credential and optional configuration to the directory and file objects;
        /// the path object is not given them.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration? configuration = null)
        {
            _fileSystemDirectory.Credentials(credential, configuration);
            _fileSystemFile.Credentials(credential, configuration);
        }
    }
}
