namespace garretec.cloud.io.Win;

/// <summary>
/// Directory operations on the local disk.
/// </summary>
public interface IWinDirectory : IDirectory
{
}
