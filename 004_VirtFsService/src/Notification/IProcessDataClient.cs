using System.Collections.Generic;
using System.Threading.Tasks;
using VirtFsService.Model;

namespace VirtFsService.Notification
{
    /// <summary>
    /// Sends what the tracker saw of processes to the license service (ProcessDataClient).
    /// </summary>
    public interface IProcessDataClient
    {
        List<string> ConnectionStrings { set; }

        Task<ResponseData> SendProcessDtosAsync(List<ProcessDto> toSend);
    }
}
