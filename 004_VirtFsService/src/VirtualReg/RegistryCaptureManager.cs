using Ninject.Extensions.Logging;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// No file of this version starts a registry capture, so at stop there is nothing collecting
    /// changes to clean up.
    /// </summary>
    public class RegistryCaptureManager : IRegistryCaptureManager
    {
        private readonly ILogger _logger;

        public RegistryCaptureManager(ILogger logger)
        {
            _logger = logger;
        }

        public void Cleanup()
        {
            _logger.Debug("No registry capture running.");
        }
    }
}
