using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Utilities
{
    /// <summary>
    /// Changes the Windows registry by key paths such as "hklm\software\x" (HKLM, HKCU, HKCR, HKU,
    /// HKCC or their long names). The instance methods report success as a bool and throw nothing.
    /// </summary>
    public class RegistryManager
    {
        /// <summary>
        /// Sets the value, turning DWORD text (decimal or 0x hex) into the number and MULTI_SZ text
        /// (parts joined by \0) into its strings; with createKey a missing key is created.
        /// </summary>
        public bool SetValue(string keyName, string valueName, object value, RegistryValueKind kind, bool createKey)
        {
            return Try(() =>
            {
                var root = OpenBase(keyName, out var subKey);
                using (var key = createKey ? root.CreateSubKey(subKey, true) : root.OpenSubKey(subKey, true))
                {
                    if (key == null) return false;
                    if (kind == RegistryValueKind.DWord && value is string text)
                        value = unchecked((int)Convert.ToUInt32(text.Trim(), text.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10));
                    else if (kind == RegistryValueKind.MultiString && value is string parts)
                        value = parts.Split(new[] { "\\0" }, StringSplitOptions.None);
                    key.SetValue(valueName, value, kind);
                    return true;
                }
            });
        }

        public bool CreateSubKey(string keyName)
        {
            return Try(() =>
            {
                using (OpenBase(keyName, out var subKey).CreateSubKey(subKey, true)) return true;
            });
        }

        /// <summary>
        /// False when the key is not there or cannot be deleted.
        /// </summary>
        public bool DeleteSubKeyTree(string keyName)
        {
            return Try(() =>
            {
                OpenBase(keyName, out var subKey).DeleteSubKeyTree(subKey, true);
                return true;
            });
        }

        /// <summary>
        /// False when the key or value is not there or cannot be deleted.
        /// </summary>
        public bool DeleteValue(string keyName, string valueName)
        {
            return Try(() =>
            {
                using (var key = OpenBase(keyName, out var subKey).OpenSubKey(subKey, true))
                {
                    if (key == null) return false;
                    key.DeleteValue(valueName, true);
                    return true;
                }
            });
        }

        /// <summary>
        /// Loads a hive file under the key (e.g. "hklm\TempHive") with reg.exe; throws on failure.
        /// </summary>
        public static void Load(string fileName, string keyName)
        {
            RunReg($"load \"{keyName}\" \"{fileName}\"");
        }

        /// <summary>
        /// Unloads a hive loaded by Load; throws on failure.
        /// </summary>
        public static void Unload(string keyName)
        {
            RunReg($"unload \"{keyName}\"");
        }

        private static void RunReg(string arguments)
        {
            var psi = new ProcessStartInfo("reg.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var process = Process.Start(psi))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException($"reg {arguments} failed ({process.ExitCode}): {error.Trim()}");
            }
        }

        private static bool Try(Func<bool> action)
        {
            try
            {
                return action();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static RegistryKey OpenBase(string keyName, out string subKey)
        {
            var i = keyName.IndexOf('\\');
            subKey = i < 0 ? string.Empty : keyName.Substring(i + 1);
            switch ((i < 0 ? keyName : keyName.Substring(0, i)).ToUpperInvariant())
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKCU": case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKCR": case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKU": case "HKEY_USERS": return Registry.Users;
                case "HKCC": case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                default: throw new ArgumentException($"Unknown registry root in '{keyName}'.");
            }
        }
    }
}
