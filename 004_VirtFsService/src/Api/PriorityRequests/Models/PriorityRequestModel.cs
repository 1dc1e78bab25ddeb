namespace VirtFsService.Api.PriorityRequests.Models;

public class PriorityRequestModel
{
    public int Pid { get; set; }
    public int SessionId { get; set; }
}
