/*
 * Turns command-line arguments into provider credentials on a cloud file system. The path's form
 * picks one provider, checked in the order S3, Azure, Google, and a path matching none gets no
 * credentials. The Arguments overload first prompts on the console for any required value that is
 * still empty and writes the answers back into the arguments. It then hands every value to the
 * second overload, which builds the credential and configuration objects and installs them on that
 * provider's file system.
 */
using System;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    public static class Credential
    {

        /// <summary>
        /// Mutates arguments, so a value typed at a prompt is kept for any later use of the same
        /// Arguments instance.
        /// </summary>
        public static void Assign(string path, Arguments arguments, ICloudFileSystem variableFileSystem)
        {
            if (garretec.cloud.io.AmazonS3.S3Util.IsS3(path))
            {
                // Note: we use an empty string to decide if we prompt the user
                if (string.IsNullOrEmpty(arguments.S3AccessKey))
                {
                    System.Console.Write("Input S3AccessKey: ");
                    arguments.S3AccessKey = System.Console.ReadLine();
                }

                // to use IAM, we issue the key as the keyword "IAM", and we do not prompt for or accept a secret key for S3
                if (string.IsNullOrEmpty(arguments.S3SecretKey) && arguments.S3AccessKey != "IAM")
                {
                    System.Console.Write("Input S3SecretKey: ");
                    arguments.S3SecretKey = System.Console.ReadLine();
                }
            }
            else if (garretec.cloud.io.Azure.AzureUtil.IsAzure(path))
            {
                // Note: we use an empty string to decide if we prompt the user
                if (string.IsNullOrEmpty(arguments.AzAccountName) && string.IsNullOrEmpty(arguments.AzSasUri))
                {
                    System.Console.Write("Input AzAccounName or AzSasUri: ");
                    var temp = System.Console.ReadLine() ?? "";

                    if (temp.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || 
                        temp.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        // its a uri, set that
                        arguments.AzSasUri = temp;
                    }
                    else
                    {
                        // its an account name
                        arguments.AzAccountName = temp;
                    }
                }

                // An account key is asked for only when no SAS URI is present, since a SAS URI
                // carries its own authorization.
                if (string.IsNullOrEmpty(arguments.AzSasUri) && string.IsNullOrEmpty(arguments.AzAccountKey))
                {
                    System.Console.Write("Input AzAccountKey: ");
                    arguments.AzAccountKey = System.Console.ReadLine();
                }
            }
            else if (garretec.cloud.io.Google.GoogleUtil.IsGoogle(path))
            {
                if (string.IsNullOrEmpty(arguments.GoCredFile))
                {
                    //hope to avoid prompting like we do with S3 and Azure, we already pass in the entire set of creds before launching the app for Google
                    System.Console.Write("Input GoCredFile: ");
                    arguments.GoCredFile = System.Console.ReadLine();
                    // Expands %NAME% environment variable references in the typed path; ReadLine
                    // returns null at end of input, hence the check.
                    if (arguments.GoCredFile != null) arguments.GoCredFile = Environment.ExpandEnvironmentVariables(arguments.GoCredFile);
                }
            }

            // Both overloads test the path in the same order, so the provider prompted for is the
            // one that receives credentials.
            Assign(path, arguments.S3AccessKey, arguments.S3SecretKey, arguments.S3ServiceUrl, arguments.AzAccountName, arguments.AzAccountKey, arguments.AzSasUri, arguments.AzEndpointSuffix, arguments.AzMaximumConcurrency, arguments.AzInitialTransferSizeMb, arguments.AzMaximumTransferSizeMb, arguments.GoCredFile, variableFileSystem);
        }

        public static void Assign(string path,
            string s3AccessKey,
            string s3SecretKey,
            string s3ServiceUrl,
            string azAccountName,
            string azAccountKey,
            string azSasUri,
            string azEndpointSuffix,
            int? azMaximumConcurrency,
            int? azInitialTransferSizeMb,
            int? azMaximumTransferSizeMb,
            string goCredFile,
            ICloudFileSystem variableFileSystem)
        {
            if (garretec.cloud.io.AmazonS3.S3Util.IsS3(path))
            {
                var s3Config = new S3Configuration();
                if (!string.IsNullOrEmpty(s3ServiceUrl))
                {
                    s3Config.ServiceUrl = s3ServiceUrl;
                }

                // The IAM keyword becomes null keys, so the S3 credential carries no static key
                // pair.
                if(s3AccessKey == "IAM")
                {
                    s3AccessKey = null;
                    s3SecretKey = null;
                }
                var s3Creds = new S3Credential { AccessKey = s3AccessKey, SecretKey = s3SecretKey };
                variableFileSystem.S3FileSystem.Credentials(s3Creds, s3Config);
            }
            else if (garretec.cloud.io.Azure.AzureUtil.IsAzure(path))
            {
                var azCreds = new garretec.cloud.io.Azure.AzureCredential { AccountName = azAccountName, AccountKey = azAccountKey, AzureSasUri = azSasUri };

                // Settings left unset keep whatever AzureConfiguration's constructor gives them;
                // only values actually passed override them.
                var azConfig = new garretec.cloud.io.Azure.AzureConfiguration();
                if (!string.IsNullOrEmpty(azEndpointSuffix))
                {
                    azConfig.EndpointSuffix = azEndpointSuffix;
                }

                if (azMaximumConcurrency.HasValue)
                {
                    azConfig.MaximumConcurrency = azMaximumConcurrency.Value;
                }

                if (azInitialTransferSizeMb.HasValue)
                {
                    azConfig.InitialTransferSizeMb = azInitialTransferSizeMb.Value;
                }

                if (azMaximumTransferSizeMb.HasValue)
                {
                    azConfig.MaximumTransferSizeMb = azMaximumTransferSizeMb.Value;
                }

                variableFileSystem.AzureFileSystem.Credentials(azCreds, azConfig);
            }
            else if (garretec.cloud.io.Google.GoogleUtil.IsGoogle(path))
            {
                //allow passing either a local cred json file or a memory mapped file

                var credentialsJson = string.Empty;
                // A name that exists on disk wins; otherwise the value goes to MemFile, which
                // reads a mem: name from shared memory or falls back to reading it as a file.
                if (System.IO.File.Exists(goCredFile))
                {
                    credentialsJson = System.IO.File.ReadAllText(goCredFile);
                }
                else
                {
                    // A null file name is turned into an empty string before MemFile sees it.
                    credentialsJson = MemFile.ReadAllTextFrom(goCredFile ?? "");
                }

                var googleCredential = new garretec.cloud.io.Google.GoogleCredential { CredentialsJson = credentialsJson };
                // No Google configuration object is built; null is passed in its place.
                variableFileSystem.GoogleFileSystem.Credentials(googleCredential, null);
            }
        }
    }
}
