/*
 * Serves GET /api/logs by streaming the newest log file under the ProfileUnity folder of the temp
 * directory as plain text. GetLatestProfileUnityLogPath searches that folder recursively for names
 * containing VirtFsService.txt and keeps the most recent write time. It returns a path or an
 * exception rather than throwing, and HandleAsync answers an exception with 500 and its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using Ninject.Extensions.Logging;

namespace VirtFsService.Api.Logs.Handlers
{
    public class GetLogsHandler : EndpointWithoutRequest
    {
        private readonly ILogger _logger;

        public GetLogsHandler(ILogger logger)
        {
            _logger = logger;
        }

        public override void Configure()
        {
            AllowAnonymous();
            Get("/api/logs");
        }

        public override async Task HandleAsync(CancellationToken ct)
        {
            _logger.Info("Getting container service logs.");

            var (logPath, ex) = GetLatestProfileUnityLogPath();
            if (ex != null)
            {
                _logger.Error($"Error getting container service logs: {ex}");
                await SendAsync(ex.Message, 500, ct);
            }
            else if (logPath == null)
            {
                _logger.Error("No log file found.");
                await SendAsync("No log file found.", 404, ct);
            }
            else
            {
                _logger.Info("Found latest log file: " + logPath);
                // FileShare.ReadWrite lets the file open while a logger still holds it for
                // writing; the using declaration keeps the stream open until SendStreamAsync has
                // finished.
                using var stream = new FileStream(logPath, FileMode.Open, 
                    FileAccess.Read, FileShare.ReadWrite);
                await SendStreamAsync(stream, contentType: "text/plain", cancellation: ct);
            }
        }
        private (string path, Exception exception) GetLatestProfileUnityLogPath()
        {
            try
            {
                // Get the %TEMP% folder
                string tempFolder = Path.GetTempPath();
                
                // The check ignores case; for example, a temp path of C:\Windows\SystemTemp\ is
                // replaced by C:\Windows\Temp.
                if (tempFolder.Contains("SystemTemp",StringComparison.OrdinalIgnoreCase))
                {
                    // If the service is running under the LOCAL SYSTEM account, 
                    // the system tmp dir will be returned from GetTempPath. 
                    // We'll instead use %WINDIR%\Temp.
                    _logger.Info("System temp directory detected, using %WINDIR%\\Temp instead.");
                    tempFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WINDIR%"), "Temp");
                }
                
                // Build the ProfileUnity folder path
                string profileUnityFolder = Path.Combine(tempFolder, "ProfileUnity");

                if (!Directory.Exists(profileUnityFolder))
                {
                    // A missing folder, like a search with no match, comes back as an exception
                    // rather than a null path.
                    return (null, new DirectoryNotFoundException("Directory not found: " + profileUnityFolder));
                }
                
                // we'll keep track of the latest log,
                // instead of copying whatever log file we found ONLY to then
                // read it here and send it out as a response.
                string logNameSearchTerm = "VirtFsService.txt";

                // The match is a case-insensitive substring at any depth, so names such as
                // "old_VirtFsService.txt" or "VIRTFSSERVICE.TXT.1" also qualify.
                IEnumerable<string> allMatchingFiles = Directory
                    .EnumerateFiles(profileUnityFolder, "*", SearchOption.AllDirectories)
                    .Where(f =>
                        Path.GetFileName(f).Contains(logNameSearchTerm,StringComparison.OrdinalIgnoreCase));
                
                string latestFile = null;
                // Starting at MinValue lets the first file found always become the candidate.
                DateTime latestTime = DateTime.MinValue;

                // Compare timestamps to find the newest
                foreach (var file in allMatchingFiles)
                {
                    FileInfo info = new FileInfo(file);
                    // The strict comparison keeps the earlier-enumerated file when two files share
                    // a write time.
                    if (info.LastWriteTime > latestTime)
                    {
                        latestTime = info.LastWriteTime;
                        latestFile = file;
                    }
                }

                return latestFile == null 
                    ? (null, new FileNotFoundException("No matching files found in " + profileUnityFolder)) 
                    : (latestFile, null);
            }
            catch (Exception e)
            {
                // Any failure, such as denied access while enumerating, is returned instead of
                // thrown.
                return (null, e);
            }
        }
    }
}
