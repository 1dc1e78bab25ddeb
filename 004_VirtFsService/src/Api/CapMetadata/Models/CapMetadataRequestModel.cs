namespace VirtFsService.Api.CapMetadata.Models;

public class CapMetadataRequestModel
{
    public string Path { get; set; }
}
