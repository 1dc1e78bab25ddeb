using System;
using System.Reflection;
using log4net;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService
{
    // Same method as 016_cscap/src/Util/ServiceUtil.cs, logging through this part's log4net.
    public static class ServiceUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes every field of a service entry to the debug log on one line. The password itself
        /// is never logged, only its size.
        /// </summary>
        public static void LogServiceEntry(ServiceEntry se)
        {
            Logger.Debug($"Service entry:\n" +
                      $"Name: {se.service_name} - " +
                      $"Name size: {se.service_name_size} - " +
                      $"Dependencies: {se.dependencies} - " +
                      $"Dependencies size: {se.dependencies_size} - " +
                      $"Display name: {se.display_name} - " +
                      $"Display name size: {se.display_name_size} - " +
                      $"Binary path: {se.binary_path} - " +
                      $"Binary path size: {se.binary_path_size} - " +
                      $"Load order group: {se.load_order_group} - " +
                      $"Load order group size: {se.load_order_group_size} - " +
                      $"Service type: {se.service_type} - " +
                      $"Start type: {se.start_type} - " +
                      $"Start name: {se.service_start_name} - " +
                      $"Start name size: {se.service_start_name_size} - " +
                      $"Password size: {se.password_size} - " +
                      $"Error control: {se.error_control}"
            );
        }
    }
}
