/*
 * Builds a debug log message from the fields of a ServiceEntry, a type reached through the static
 * import of CapFileStream, and writes it through one logger shared by the class.
 */
using log4net;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.Common.Util;

public static class ServiceUtil
{
    /// <summary>
    /// The logger is named after ServiceUtil, so log4net settings for that name decide whether
    /// these debug messages appear.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(ServiceUtil));

    /// <summary>
    /// Writes every field of a service entry to the debug log on one line, each field separated by
    /// " - ". The password itself is never logged, only its size.
    /// </summary>
    public static void LogServiceEntry(ServiceEntry se)
    {
        // The message breaks after its "Service entry:" header, and the fields follow on the next
        // line. A null or empty SDDL prints as an empty field.
        Log.Debug($"Service entry:\n" +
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
                  $"SDDL: {(!String.IsNullOrEmpty(se.service_security_sddl) ? se.service_security_sddl : "")} - " +
                  $"Error control: {se.error_control}"
        );
    }
}
