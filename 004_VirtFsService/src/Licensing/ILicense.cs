namespace VirtFsService.Licensing;

public interface ILicense
{
    bool IsMachine { get; set; }
    bool IsConcurrent { get; set; }
}
