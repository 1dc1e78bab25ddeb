using System;
using Utilities.Interfaces;

namespace Utilities
{
    public static class Common
    {
        /// <summary>
        /// Restarts the machine at once through the Windows shutdown command; a failure is logged.
        /// </summary>
        public static void Restart(ILogManager logger)
        {
            logger.WriteInfo("Restarting the machine.");
            try
            {
                new CommandLineRunner(logger).Run("shutdown.exe", "/r /t 0", -1, false);
            }
            catch (Exception ex)
            {
                logger.WriteError("Restart failed: " + ex.Message);
            }
        }
    }
}
