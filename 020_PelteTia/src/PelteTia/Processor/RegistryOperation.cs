namespace PelteTia.Processor
{
    /// <summary>
    /// The operation a CAP registry entry performs (its operation field).
    /// </summary>
    public enum RegistryOperation : uint
    {
        Create = 0,
        Set = 1,
        DeleteKey = 2,
        DeleteValue = 3,
        SetKeySecurity = 4
    }
}
