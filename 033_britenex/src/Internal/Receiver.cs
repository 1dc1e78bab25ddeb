using obdetia_model.Enums;
using obdetia_model.Extensions;
using garretec.log;
using garretec.system.Extensions;
using garretec.system.validation;
using receiver_client;
using System.Text.Json;
using static garretec.system.validation.Validation;

namespace britenex.Internal;

internal static class Receiver
{
    public static void CallToHome(bool? noCallToHome, string localInstaller, string newArgs, string puAddress, string puUsername, string puPassword)
    {
        if (string.IsNullOrEmpty(localInstaller)) return;
        if (noCallToHome.GetValueOrDefault()) return;
        Log.MethodParams(noCallToHome, localInstaller, Log.Redact(newArgs), puAddress, puUsername, puPassword);
        try
        {
            var dataImport = ReceiverClient.BuildObdetiaDataImport(localInstaller, newArgs, null, null, null, null, null, null, null, null, null, null, null, null, null, puAddress, puUsername, puPassword);
            ReceiverClient.AddObdetiaDataImport(dataImport, "https://stats.example");
        }
        catch (Exception ex)
        {
            Log.Warn($"unable to call to home, '{ex.GetType().Name}' '{ex.Message}'");
        }
    }
}
