namespace lnk;

/// <summary>
/// Operations the tool can run.
/// </summary>
internal enum Command
{
    Create,
    Get,
    Find,
    Test,
    Help
}
