using System;
using System.Collections.Generic;
using System.IO;

namespace PelteTia.Processor
{
    /// <summary>
    /// What a processor converts, where to, and the two replacement maps from the configuration.
    /// </summary>
    public class ProcessorArgs
    {
        public string InputPath { get; set; }

        public string OutputPath { get; set; }

        /// <summary>
        /// The size of the package disk in GB.
        /// </summary>
        public int VhdSize { get; set; }

        /// <summary>
        /// Registry variable replacements ([{token}] to path), longest key first.
        /// </summary>
        public SortedDictionary<string, string> RegReplacementPaths { get; set; } = new SortedDictionary<string, string>();

        /// <summary>
        /// Package folder replacements (VFS folder name to path), longest key first.
        /// </summary>
        public SortedDictionary<string, string> FsReplacementPaths { get; set; } = new SortedDictionary<string, string>();

        /// <summary>
        /// Throws an ArgumentException when the input does not exist, no output folder is given or
        /// the disk size is not positive.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(InputPath) || (!File.Exists(InputPath) && !Directory.Exists(InputPath)))
            {
                throw new ArgumentException($"Input path does not exist: {InputPath}.", nameof(InputPath));
            }

            if (string.IsNullOrEmpty(OutputPath))
            {
                throw new ArgumentException("No output path given.", nameof(OutputPath));
            }

            if (VhdSize <= 0)
            {
                throw new ArgumentException($"The VHD size must be at least 1 GB, not {VhdSize}.", nameof(VhdSize));
            }
        }
    }
}
