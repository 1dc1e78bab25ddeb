/*
 * Describes one shortcut: target, arguments, icon, location and working directory, plus cleanup
 * directories and flags and the associated file extensions. Each instance gets a new GUID string
 * as its Id by default.
 */
using System;
using System.Collections.Generic;

namespace VirtFsService.Model
{
    public class ShortCutInfo
    {
        public string Arguments { get; set; }
        public int IconIndex { get; set; }
        public string IconLocation { get; set; } = "";
        public string ShortcutLocation { get; set; }
        public string Target { get; set; }
        public string WorkingDirectory { get; set; }
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public List<string> CleanupDirs { get; set; } = new();
        public bool NoCleanup { get; set; }
        public bool Cleaned { get; set; }

        public List<string> AssociatedExtensions { get; set; } = new();
    }
}
