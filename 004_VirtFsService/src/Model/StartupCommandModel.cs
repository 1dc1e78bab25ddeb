/*
 * Pairs a command line with a cap file path.
 */
namespace VirtFsService.Model
{
    public class StartupCommandModel
    {
        public string CommandLine { get; set; }
        public string CapFile { get; set; }
    }
}
