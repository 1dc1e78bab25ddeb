/*
 * Pairs a CAP file path with the metadata to apply to it.
 */
using VirtFsService.CapSupport;

namespace VirtFsService.Model;

public class CapMetadataUpdateModel
{
    public string CapFilePath { get; set; }
    public CapMetadata Metadata { get; set; }
}
