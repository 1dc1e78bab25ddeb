namespace VirtFsService.Licensing;

public enum LicenseModeType
{
    Legacy
}
