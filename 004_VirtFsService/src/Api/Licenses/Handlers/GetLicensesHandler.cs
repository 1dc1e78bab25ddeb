/*
 * Serves GET /api/licenses?pid=N. If ProUManager reports the client PID as ProfileUnity, a blank
 * license with IsProUEnabled set is returned. Otherwise the first .lic file in the Licenses folder
 * beside the running executable is read and converted into the license that is sent. A missing
 * license file yields 404 and any other failure 500, each with an error message. Configure also
 * tries to create a Licenses folder in the application base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using Ninject.Extensions.Logging;
using VirtFsService.Api.Licenses.Models;
using VirtFsService.Licensing;
using ZetaLongPaths;

namespace VirtFsService.Api.Licenses.Handlers
{
    public class GetLicensesHandler : Endpoint<ClientPidModel, License>
    {
        private readonly ILogger _logger;

        public GetLicensesHandler(ILogger logger)
        {
            _logger = logger;
        }
        public override void Configure()
        {
            Get("/api/licenses");
            Verbs(Http.GET);
            AllowAnonymous();
            // A creation failure is logged and not rethrown, so the endpoint still gets
            // registered.
            try
            {
                createLicensesDirectory();
            }
            
            catch (Exception e)
            {
                _logger.Error($"Failed to create licenses directory: {e}.");
            }
        }

        public override async Task HandleAsync(ClientPidModel req, CancellationToken ct)
        {
            try
            {
                var license = License.GenerateBlankLicense();
                license.IsProUEnabled = ProUManager.CheckProfileUnity(req.ClientPID);
                if (!license.IsProUEnabled)
                {
                    //caller isn't ProfileUnity, give it a license for itself
                    license = (License)LicenseManager.ConvertLicenseCode(getLicenseText());
                }

                await SendAsync(license, cancellation: ct);
            }
            catch (FileNotFoundException e)
            {
                // Raised by getLicenseText when the folder holds no .lic file.
                _logger.Error($"License file not found: {e}.");
                AddError("License file not found.");
                await SendErrorsAsync(404, ct);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get license: {e}.");
                AddError("Failed to get license.");
                await SendErrorsAsync(500, ct);
            }
        }

        private void createLicensesDirectory()
        {
            //create the licenses directory, if it doesn't exist.
            var licenseDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Licenses");
            if (!Directory.Exists(licenseDirectory))
                Directory.CreateDirectory(licenseDirectory);
        }

        /// <summary>
        /// Static, so license file reads are serialized across all handler instances.
        /// </summary>
        private static object _lock = new object();
        private string getLicenseText()
        {
            lock (_lock)
            {
                var licenseDirectory = Path.Combine(
                    Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), 
                    "Licenses");
                
                _logger.Debug("License directory: " + licenseDirectory);

                // Only the top level is searched, and the first name ending in .lic in any letter
                // case wins; with several such files, the one picked depends on enumeration order.
                var licenseFile = new ZlpDirectoryInfo(
                        licenseDirectory)
                    .GetFiles(SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(l => l.FullName.EndsWith(".lic", StringComparison.OrdinalIgnoreCase));

                if (licenseFile == null)
                {
                    _logger.Error("No license file found.");
                    // Caught in HandleAsync and turned into a 404 response.
                    throw new FileNotFoundException("No license file found.");
                }

                _logger.Debug("License file: " + licenseFile.FullName);

                return File.ReadAllText(licenseFile.FullName);
            }
        }
    }
}
