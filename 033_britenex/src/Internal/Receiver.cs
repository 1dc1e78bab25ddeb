using garretec.log;
using garretec.system.validation;
using receiver_client;
using System.Text.Json;

namespace britenex.Internal;

internal static class Receiver
{
    public static void CallToHome(bool? noCallToHome, string localInstaller, string newArgs, string puAddress, string puUsername, string puPassword, string? receiverAddress = null)
    {
        if (string.IsNullOrEmpty(localInstaller)) return;
        if (noCallToHome.GetValueOrDefault()) return;
        Log.MethodParams(noCallToHome, localInstaller, Log.Redact(newArgs), puAddress, puUsername, puPassword);
        try
        {
            var dataImport = ReceiverClient.BuildObdetiaDataImport(localInstaller, newArgs, null, null, null, null, null, null, null, null, null, null, null, null, null, puAddress, puUsername, puPassword);
            ReceiverClient.AddObdetiaDataImport(dataImport, receiverAddress ?? "https://stats.example");
        }
        catch (Exception ex)
        {
            Log.Warn($"unable to call to home, '{ex.GetType().Name}' '{ex.Message}'");
        }
    }
}
