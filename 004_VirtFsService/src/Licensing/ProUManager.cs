using System;
using System.Diagnostics;
using log4net;

namespace VirtFsService.Licensing;

/// <summary>
/// Tells whether a process is the maker's profile client: its program names ProfileUnity as its
/// product and carries an Authenticode signature that Windows verifies.
/// </summary>
public static class ProUManager
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(ProUManager));

    /// <summary>
    /// False for any other process, and for one that can't be looked at or whose signature can't be
    /// verified (off Windows no program has an Authenticode signature to verify).
    /// </summary>
    public static bool CheckProfileUnity(int clientPid)
    {
        try
        {
            using var process = Process.GetProcessById(clientPid);
            var fileName = process.MainModule.FileName;
            var product = FileVersionInfo.GetVersionInfo(fileName).ProductName;
            if (product == null || !product.Contains("ProfileUnity", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var result = AuthenticodeVerifier.VerifyAuthenticodeSignature(fileName);
            Logger.Debug($"Signature of {fileName}: {result}.");
            return result == AuthenticodeVerifier.WinVerifyTrustResult.Success;
        }
        catch (Exception e)
        {
            Logger.Warn($"Could not check process {clientPid}: {e.Message}");
            return false;
        }
    }
}
