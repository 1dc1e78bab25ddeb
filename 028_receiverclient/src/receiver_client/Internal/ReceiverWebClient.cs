/*
 * Wraps the JSON web client to post one import to the receiver service and turn a reported error
 * into an exception.
 */
namespace receiver_client.Internal;

using System.Net;
using garretec.log;
using garretec.system.net;

internal class ReceiverWebClient : JsonAwareWebClient
{
   public ReceiverWebClient(string? address) : base(address)
   {
      // This sets the allowed protocols for the whole process, not just this client.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      DeserializeInMicrosoftDateFormat = true;
      SerializeInMicrosoftDateFormat = false;
      base.Headers.Add(HttpRequestHeader.Accept, "application/json");
      base.Timeout = 10000;
   }

   public ObdetiaStatsResponse AddObdetiaDataImport(ObdetiaDataImport obdetiaDataImport)
   {
      Log.MethodParams(obdetiaDataImport.InstallerName + " " + Log.Redact(obdetiaDataImport.Args));

      var result = base.Post<ObdetiaStatsResponse>("obdetia", obdetiaDataImport);
      // A null response passes this check and is returned as null.
      if (!string.IsNullOrEmpty(result?.ErrorMsg))
      {
         throw new Exception($"unable to add obdetia data import, '" + result.ErrorMsg + "'");
      }
      return result;
   }
}
