namespace Utilities.Interfaces
{
    /// <summary>
    /// The log the optimization steps write to.
    /// </summary>
    public interface ILogManager
    {
        void WriteDebug(string message);
        void WriteInfo(string message);
        void WriteWarning(string message);
        void WriteError(string message);
    }
}
