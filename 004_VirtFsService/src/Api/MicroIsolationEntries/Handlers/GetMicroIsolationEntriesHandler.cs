/*
 * Serves GET /api/microisolationentries. It gathers the micro isolation entries from the
 * file-system manager and from the registry manager into one EntryContainerModel, logs how many of
 * each were found, and sends the result.
 */
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using Ninject.Extensions.Logging;
using VirtFsService.Model;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;

namespace VirtFsService.Api.MicroIsolationEntries.Handlers
{
    public class GetMicroIsolationEntriesHandler : EndpointWithoutRequest<EntryContainerModel>
    {
        private readonly ILogger _logger;
        private readonly IVirtualFsManager _fsManager;
        private readonly IVirtualRegManager _regManager;

        public GetMicroIsolationEntriesHandler(ILogger logger, IVirtualFsManager fsManager, IVirtualRegManager regManager)
        {
            _logger = logger;
            _fsManager = fsManager;
            _regManager = regManager;
        }
        public override void Configure()
        {
            Get("/api/microisolationentries");
            Verbs(Http.GET);
            AllowAnonymous();
        }

        public override async Task HandleAsync(CancellationToken ct)
        {
            _logger.Debug("Getting list of micro isolation entries.");
            var entriesContainer = new EntryContainerModel
            {
                FsEntries = _fsManager.GetMicroIsolationEntries(),
                RegEntries = _regManager.GetMicroIsolationEntries(),
            };
            // Count is read on both lists, so each manager has to return a non-null collection
            // here.
            _logger.Debug(
                $"Micro isolation entries gotten. Returning: {entriesContainer.FsEntries.Count} FS entries, and {entriesContainer.RegEntries.Count} registry entries.");
            await SendAsync(entriesContainer, cancellation: ct);
        }
    }
}
