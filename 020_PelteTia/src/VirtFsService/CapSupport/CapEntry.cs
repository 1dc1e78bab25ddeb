namespace VirtFsService.CapSupport
{
    /// <summary>
    /// This is the base class that will eventually be used for all entries in the CAP file
    /// </summary>
    class CapEntry
    {
        /// <summary>
        /// Need a name as to what kind of entry this is for reporting debugging info
        /// </summary>
        public string EntryType { get; set; }

        /// <summary>
        /// debug information as to what this entry is
        /// </summary>
        public string EntryData { get; set; }

        /// <summary>
        /// Any objects set in this are presumed "tagged" on the Cap stream
        /// </summary>
        public object Tag { get; set; }
    }
}
