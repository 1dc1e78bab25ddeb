using garretec.log;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Trinet.Core.IO.Ntfs;

namespace britenex.Internal;

internal static class Scripts
{
    public static void AddScripts(string packageFolder, string preActivationScript, string postActivationScript,
        string preDeactivationScript, string postDeactivationScript)
    {
        Log.MethodParams(packageFolder, preActivationScript, postActivationScript, preDeactivationScript, postDeactivationScript);
        // add scripts
        AddScript(packageFolder, preActivationScript, @"Scripts\Playback\Pre");
        AddScript(packageFolder, postActivationScript, @"Scripts\Playback\Post");
        AddScript(packageFolder, preDeactivationScript, @"Scripts\Reverse\Pre");
        AddScript(packageFolder, postDeactivationScript, @"Scripts\Reverse\Post");
    }

    internal static void AddScript(string packageFolder, string sourceFile, string relativeDestinationPath)
    {
        if (string.IsNullOrEmpty(sourceFile)) return;
        Log.MethodParams(packageFolder, sourceFile, relativeDestinationPath);
        // setup
        var destinationFolder = Path.Combine(packageFolder, relativeDestinationPath);
        var name = Path.GetFileName(sourceFile);
        var destinationFile = Path.Combine(destinationFolder, name);
        // copy the file
        if (!Directory.Exists(destinationFolder)) Directory.CreateDirectory(destinationFolder);
        File.Copy(sourceFile, destinationFile);
        // sign it
        Sign(null, destinationFile);
        // verify it
        Verify(null, destinationFile);
    }

    internal static void Sign(string pfxFile, string inputFile)
    {
        Log.MethodParams(pfxFile, inputFile);
        try
        {
            var cert = pfxFile == null ? new X509Certificate2(Properties.Resources.lwlsign, "",
                X509KeyStorageFlags.Exportable) : new X509Certificate2(pfxFile, "", X509KeyStorageFlags.Exportable);
            using var inputFileStream = new FileStream(inputFile, FileMode.Open);
            // Encode the data using the private key.
            var privateKey = new RSACryptoServiceProvider();
            privateKey.FromXmlString(cert.PrivateKey.ToXmlString(true));
            var signature = privateKey.SignData(inputFileStream, new SHA1CryptoServiceProvider());
            Array.Reverse(signature);
            inputFileStream.Close();
            // remove
            var info = new FileInfo(inputFile);
            if (FileSystem.AlternateDataStreamExists(info, "signature"))
                FileSystem.DeleteAlternateDataStream(info, "signature");
            // save the signature
            using var sfs = FileSystem.GetAlternateDataStream(info, "signature", FileMode.Create).OpenWrite();
            sfs.Write(signature, 0, signature.Length);
            sfs.Close();
        }
        catch (Exception ex)
        {
            Log.Warn($"unable to sign '{inputFile}', {ex.GetType().Name} {ex.Message}");
            throw;
        }
    }

    internal static bool Verify(string pfxFile, string inputFile)
    {
        Log.MethodParams(pfxFile, inputFile);
        try
        {
            var cert = pfxFile == null ? new X509Certificate2(Properties.Resources.lwlsign, "",
                X509KeyStorageFlags.Exportable) : new X509Certificate2(pfxFile, "", X509KeyStorageFlags.Exportable);
            using var inputFileStream = new FileStream(inputFile, FileMode.Open);
            var provider = new RSACryptoServiceProvider();
            provider.FromXmlString(cert.PrivateKey.ToXmlString(true));
            var info = new FileInfo(inputFile);
            using var sfs = FileSystem.GetAlternateDataStream(info, "signature").OpenRead();
            // read the signature
            var signature = new byte[sfs.Length];
            sfs.Read(signature, 0, signature.Length);
            sfs.Close();
            // get the file
            var contents = new byte[inputFileStream.Length];
            inputFileStream.Read(contents, 0, contents.Length);
            inputFileStream.Close();
            // verify the signature
            Array.Reverse(signature);
            return provider.VerifyData(contents, new SHA1CryptoServiceProvider(), signature);
        }
        catch (Exception ex)
        {
            Log.Warn($"unable to verify '{inputFile}', {ex.GetType().Name} {ex.Message}");
            throw;
        }
    }
}
