namespace PelteTia.Processor
{
    /// <summary>
    /// Converts one kind of source package into a package folder.
    /// </summary>
    public interface IProcessor
    {
        /// <summary>
        /// Whether this processor takes the given input path.
        /// </summary>
        bool CanProcess(string inputPath);

        void Process();
    }
}
