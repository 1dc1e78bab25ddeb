/*
 * Converts a .NET registry value kind into an integer data-type code through one extension method
 * that uses a fixed switch table, and the class keeps no state of its own.
 */
using log4net;
using Microsoft.Win32;
using System.Reflection;

namespace VirtFsService.Extensions
{
    public static class CbRegExtensions
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Unknown gets the same code as String (1), while None and any kind not listed in the
        /// switch both give 0, so a result of 0 does not tell None apart from an unlisted kind.
        /// </summary>
        public static int ToValueDataType(this RegistryValueKind valueKind)
        {
            switch (valueKind)
            {
                case RegistryValueKind.String:
                    return 1;

                case RegistryValueKind.DWord:
                    return 4;

                case RegistryValueKind.Binary:
                    return 3;

                case RegistryValueKind.ExpandString:
                    return 2;

                case RegistryValueKind.MultiString:
                    return 7;

                case RegistryValueKind.QWord:
                    return 11;

                case RegistryValueKind.None:
                    return 0;

                case RegistryValueKind.Unknown:
                    return 1;

                default:
                    return 0;
            }
        }
    }
}
