/*
 * Defines the request body for capture-mode changes and a typed HTTP client for the local
 * container service. The client derives from JsonAwareWebClient and maps each operation to one
 * route. It does a PUT for capture mode, a GET for ping and a raw file download for the capture.
 * Disk shadows get POST, GET and DELETE calls on one collection route.
 */
using System.Collections.Generic;
using garretec.log;
using garretec.system.net;
using VirtFsService.Common.Model;

namespace cs_client.Internal
{
    /// <summary>
    /// Sent as the JSON body of the capture-mode PUT, with all four values exactly as the caller
    /// set them.
    /// </summary>
    internal class CaptureModeModel
    {
        public bool Enabled { get; set; }
        public bool Flush { get; set; }
        public string RedirectPath { get; set; }
        public bool PassiveMode { get; set; }
    }
    
    internal class BrisatecContainerServiceWebClient : JsonAwareWebClient
    {
        /// <summary>
        /// The default 10 s timeout applies to every call except capture-mode changes. The address
        /// is the service's SiteUrl from its settings file when one is found, else its default.
        /// </summary>
        public BrisatecContainerServiceWebClient() : base(VirtFsServiceExeConfig.GetSiteUrl(VirtFsServiceExeConfig.GetConfigFile()) ?? "http://localhost:9072")
        {
            Timeout = 10 * 1000;
        }
        
        public void CaptureMode(CaptureModeModel captureModeModel)
        {
            Log.MethodParams($"Enabled:{captureModeModel.Enabled} PassiveMode:{captureModeModel.PassiveMode} Flush:{captureModeModel.Flush} {captureModeModel.RedirectPath}");
            // The timeout is saved and restored in finally, so a failed or slow PUT does not leave
            // the 120-minute value in place for later calls. 120 * 60 * 1000 is 7,200,000 ms.
            var savedTimeout = Timeout;
            try
            {
                Log.Debug("setting timeout to 120 min");
                Timeout = 120 * 60 * 1000;
                Put("api/capturemode", captureModeModel);
            }
            finally
            {
                Timeout = savedTimeout;
            }
        }
        
        public void Ping()
        {
            Get<string>("api/ping", true);
        }
        
        /// <summary>
        /// The cast calls System.Net.WebClient.DownloadFile, which writes the response body
        /// straight to the local path capFile instead of going through the JSON helpers.
        /// </summary>
        public void CapFile(string capFile)
        {
            Log.MethodParams(capFile);
            ((System.Net.WebClient)this).DownloadFile("/api/capfile", capFile);
        }
        
        public void CreateDiskShadow(DiskShadowSpec diskShadowSpec)
        {
            Log.MethodParams(diskShadowSpec.LocalPath + " " + diskShadowSpec.RemotePath);
            // The spec object is both the request body and the type parameter given to Post.
            Post<DiskShadowSpec>("/api/diskshadows", diskShadowSpec);
        }
        
        public List<DiskShadowSpec> GetDiskShadows()
        {
            Log.MethodParams();
            return Get<List<DiskShadowSpec>>("/api/diskshadows");
        }
        
        public void DeleteDiskShadow(DiskShadowSpec diskShadowSpec)
        {
            // The ?? keeps the logged text empty rather than null when LocalPath is unset.
            Log.MethodParams($"{diskShadowSpec.LocalPath??""}");
            Delete<DiskShadowSpec>("/api/diskshadows", diskShadowSpec);
        }
    }
}
