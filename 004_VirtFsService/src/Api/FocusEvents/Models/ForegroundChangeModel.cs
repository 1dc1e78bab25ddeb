namespace VirtFsService.Api.FocusEvents.Models;

public class ForegroundChangeModel
{
    public int ProcessId { get; set; }
    public int SessionId { get; set; }
}
