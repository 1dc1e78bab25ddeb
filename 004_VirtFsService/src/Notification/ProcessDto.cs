using System;
using VirtFsService.Common;

namespace VirtFsService.Notification
{

    /// <summary>
    /// Represents a service process.
    /// </summary>
    public class ProcessDto
    {
        /// <summary>
        /// CapId
        /// </summary>
        public string CapId { get; set; } = Guid.Empty.ToString();

        /// <summary>
        /// VHD file name associated with the process.
        /// </summary>
        public string VhdFileName { get; set; }

        /// <summary>
        /// Process product name.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Process product version.
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Number of successes recorded for this process.
        /// </summary>
        public long Successes { get; set; }

        /// <summary>
        /// Number of failures recorded for this process.
        /// </summary>
        public long Failures { get; set; }

        /// <summary>
        /// Number of unknown exits recorded for this process.
        /// </summary>
        public long UnknownExits { get; set; }
    }
}
