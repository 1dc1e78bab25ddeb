/*
 * Wires up ready-to-use file systems. For each cloud provider it builds a directory and a file
 * object from the same credential, configuration and optional log, pairs them with a path object,
 * and wraps the three in the provider's file system. Cloud does this for all three providers plus
 * the local one and hands the four to CloudFileSystem. Every call creates new instances, so
 * nothing is shared between two results.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io;

public static class FileSystemFactory
{
    /// <summary>
    /// The single log, null by default, goes to all six cloud directory and file objects; the local
    /// parts take none.
    /// </summary>
    public static ICloudFileSystem Cloud(S3Credential s3Credential, S3Configuration s3Configuration, AzureCredential azureCredential, AzureConfiguration azureConfiguration, GoogleCredential googleCredential, GoogleConfiguration googleConfiguration, ILog log = null)
    {
        // The S3 directory and file take two further constructor arguments, passed as null here
        // and in S3.
        var s3Directory = new S3Directory(s3Credential, s3Configuration, log, null, null);
        var s3File = new S3File(s3Credential, s3Configuration, log, null, null);
        var s3Path = new S3Path();
        var s3FileSystem = new S3FileSystem(s3Directory, s3File, s3Path);

        var azureDirectory = new AzureDirectory(azureCredential, azureConfiguration, log);
        var azureFile = new AzureFile(azureCredential, azureConfiguration, log);
        var azurePath = new AzurePath();
        var azureFileSystem = new AzureFileSystem(azureDirectory, azureFile, azurePath);

        var googleDirectory = new GoogleDirectory(googleCredential, googleConfiguration, log);
        var googleFile = new GoogleFile(googleCredential, googleConfiguration, log);
        var googlePath = new GooglePath();
        var googleFileSystem = new GoogleFileSystem(googleDirectory, googleFile, googlePath);

        var winDirectory = new WinDirectory();
        var winFile = new WinFile();
        var winPath = new WinPath();
        var winFileSystem = new WinFileSystem(winDirectory, winFile, winPath);

        // CloudFileSystem reads Directory, File and Path from each of these four and casts them to
        // the provider interfaces.
        return new CloudFileSystem(s3FileSystem, azureFileSystem, googleFileSystem, winFileSystem);
    }


    /// <summary>
    /// Builds the same S3 parts as Cloud, without the other providers.
    /// </summary>
    public static IS3FileSystem S3(S3Credential s3Credential, S3Configuration s3Configuration, ILog log = null)
    {
        var s3Directory = new S3Directory(s3Credential, s3Configuration, log, null, null);
        var s3File = new S3File(s3Credential, s3Configuration, log, null, null);
        var s3Path = new S3Path();

        return new S3FileSystem(s3Directory, s3File, s3Path);
    }

    public static IAzureFileSystem Azure(AzureCredential azureCredential, AzureConfiguration azureConfiguration,
        ILog log = null)
    {
        var azureDirectory = new AzureDirectory(azureCredential, azureConfiguration, log);
        var azureFile = new AzureFile(azureCredential, azureConfiguration, log);
        var azurePath = new AzurePath();

        return new AzureFileSystem(azureDirectory, azureFile, azurePath);
    }

    public static IGoogleFileSystem Google(GoogleCredential googleCredential, GoogleConfiguration googleConfiguration,
        ILog log = null)
    {
        var googleDirectory = new GoogleDirectory(googleCredential, googleConfiguration, log);
        var googleFile = new GoogleFile(googleCredential, googleConfiguration, log);
        var googlePath = new GooglePath();

        return new GoogleFileSystem(googleDirectory, googleFile, googlePath);
    }

    /// <summary>
    /// The local file system needs no credentials or configuration.
    /// </summary>
    public static IWinFileSystem Win()
    {
        var winDirectory = new WinDirectory();
        var winFile = new WinFile();
        var winPath = new WinPath();

        return new WinFileSystem(winDirectory, winFile, winPath);
    }
}
