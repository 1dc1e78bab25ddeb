namespace VirtFsService.Api.Reparse.Models;

public class ReparsePathModel
{
    public string Path { get; set; }
}
