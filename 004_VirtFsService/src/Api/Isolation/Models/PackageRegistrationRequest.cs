namespace VirtFsService.Api.Isolation.Models;

public class PackageRegistrationRequest
{
    public string UserSecurityId { get; set; }
    public string PackageSearchString { get; set; }
}
