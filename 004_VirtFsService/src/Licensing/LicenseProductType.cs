namespace VirtFsService.Licensing;

public enum LicenseProductType
{
    FlexApp,
    ProU,
    ProUFlexApp,
    FlexappOne
}
