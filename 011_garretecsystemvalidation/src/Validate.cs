/*
 * Static argument checks that throw ArgumentException naming the argument, or otherwise return
 * quietly or hand back the checked value so a caller can validate and assign in one expression.
 * The file checks run in two steps: an existence test, then a read-only open that is disposed at
 * once to prove access. File treats a missing or unreadable path as an error, while OptionalFile
 * skips missing files and only logs unreadable ones.
 */
using garretec.log;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace garretec.system.validation
{
    public class Validate
    {
        public static void File(
            string variableName,
            string file)
        {
            Log.Debug($"Validate.File '{variableName}' '{file}'");

            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            if (file.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.Debug("   file starts with http, will not validate");
                return;
            }
            bool exists;
            try
            {
                // If the existence test itself throws, the error is rethrown as ArgumentException
                // whose message carries the error's type and message, plus those of its inner
                // error when there is one.
                exists = System.IO.File.Exists(file);
            }
            catch (Exception e)
            {
                throw new ArgumentException($"{variableName} '{file}' cannot be accessed. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
            }

            if (!exists)
            {
                throw new ArgumentException(variableName + " '" + file + "' does not exist");
            }
            try
            {
                // Opening for read and disposing right away shows the file is readable now without
                // keeping a handle; a locked or denied file fails here.
                System.IO.File.Open(file, FileMode.Open, FileAccess.Read).Dispose();
            }
            catch (Exception e)
            {
                throw new ArgumentException($"{variableName} '{file}' cannot be read. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
            }
        }

        /// <summary>
        /// Unlike File, there is no http skip here, so such a path goes through the existence test
        /// like any other.
        /// </summary>
        public static void OptionalFile(
            string variableName,
            string file)
        {
            Log.Debug($"Validate.OptionalFile '{variableName}' '{file}'");

            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            bool exists;
            try
            {
                exists = System.IO.File.Exists(file);
            }
            catch (Exception e)
            {
                throw new ArgumentException($"{variableName} '{file}' cannot be accessed. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
            }

            // A missing file is acceptable and ends the check without any log or error.
            if (!exists)
            {
                return;
            }
            try
            {
                System.IO.File.Open(file, FileMode.Open, FileAccess.Read).Dispose();
            }
            catch (Exception e)
            {
                // A read failure is only logged as a warning, and the caller carries on.
                Log.Warn($"{variableName} '{file}' cannot be read. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
            }
        }

        /// <summary>
        /// Only existence is tested here, with no read check; null and "" both throw the same
        /// message.
        /// </summary>
        public static string FileExists(
            string? file,
            string name)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException(name + " cannot be null or empty");
            }
            if (!System.IO.File.Exists(file))
            {
                throw new ArgumentException(name + " '" + file + "' does not exist");
            }
            return file;
        }

        public static string FolderExists(
            string? folder,
            string name)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException(name + " cannot be null or empty");
            }
            if (!Directory.Exists(folder))
            {
                throw new ArgumentException(name + " '" + folder + "' does not exist");
            }
            return folder;
        }

        /// <summary>
        /// Null means the folder was not given and passes, so the next test can only catch "",
        /// which is still rejected.
        /// </summary>
        public static string? FolderExistsIfNotNull(
            string? folder,
            string name)
        {
            if (folder == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException(name + " cannot be empty");
            }
            if (!Directory.Exists(folder))
            {
                throw new ArgumentException(name + " '" + folder + "' does not exist");
            }
            return folder;
        }

        /// <summary>
        /// NotNull tells the compiler s is non-null after a normal return, which holds because null
        /// throws.
        /// </summary>
        public static string IsNotNullOrEmpty(
            [NotNull]
            string? s,
            string name)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new ArgumentException(name + " cannot be null or empty");
            }
            return s;
        }

        /// <summary>
        /// An empty list is rejected like null; its items are not inspected, so a list holding a
        /// single null passes.
        /// </summary>
        public static List<T> IsNotNullOrEmpty<T>(
            [NotNull]
            List<T>? obj,
            string name)
        {
            if (obj == null || obj.Count == 0)
            {
                throw new ArgumentException(name + " cannot be null or empty");
            }
            return obj;
        }
    }
}
