/*
 * Holds the event log size cap, in kilobytes, used at install.
 */
namespace VirtFsService
{
    class DefinitionSet
    {
        internal const int MaximumLogSizeKilobytes = 2048;
    }
}
