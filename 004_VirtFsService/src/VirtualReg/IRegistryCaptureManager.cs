namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// Registry change capture, as the service's stop calls it.
    /// </summary>
    public interface IRegistryCaptureManager
    {
        void Cleanup();
    }
}
