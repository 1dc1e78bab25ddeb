using System.Threading.Tasks;
using Grpc.Core;
using Priority;

namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// Receives the foreground watcher's focus changes and hands them to the priority manager.
/// </summary>
public class PriorityController : PriorityService.PriorityServiceBase, IPriorityController
{
    public PriorityController(IPriorityManager priorityManager)
    {
        PriorityManager = priorityManager;
    }

    public IPriorityManager PriorityManager { get; set; }

    public override Task<SetFocusedProcessResponse> SetFocusedProcess(SetFocusedProcessRequest request, ServerCallContext context)
    {
        PriorityManager.FocusChanged(request);
        return Task.FromResult(new SetFocusedProcessResponse());
    }
}
