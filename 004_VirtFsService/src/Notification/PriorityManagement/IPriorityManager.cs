namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// Raises the priority of the processes of caps that have the focus (PriorityManager).
/// </summary>
public interface IPriorityManager
{
    void FocusChanged(Priority.SetFocusedProcessRequest request);

    void Stop();
}
