/*
 * Lists the command names this client can carry out, with None as the zero default.
 */
namespace cs_client
{
    internal enum Command
    {
        None = 0,
        BeginCapture,
        EndCapture,
        DownloadCap,
        Ping,
        CreateDiskShadow,
        GetDiskShadows,
        DeleteDiskShadow,
        GetSentinelBlockSize,

        Start,
        Stop,
        Configure,
        Unconfigure,

        Test,
        Help
    }
}
