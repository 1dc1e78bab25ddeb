/*
 * Contract for a gRPC handler that exposes a settable IPriorityManager and answers
 * SetFocusedProcess calls asynchronously.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Grpc.Core;
using VirtFsService.Notification.PriorityManagement;
using VirtFsService.Util;
using Priority;

public interface IPriorityController
{
    IPriorityManager PriorityManager { get; set; }

    Task<SetFocusedProcessResponse> SetFocusedProcess(SetFocusedProcessRequest request, ServerCallContext context);
}
