namespace britenex;

/// <summary>
/// Commands.
/// </summary>
internal enum Command
{
    Help,
    Package,
    ArgFile,
    Test
}
