/*
 * Serves GET /api/jitcuts, with anonymous access and no request body, by returning every JitCut
 * currently registered in JitcutManager as a list.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using log4net;
using VirtFsService.Api.Jitcuts.Util;
using VirtFsService.Model;

namespace VirtFsService.Api.Jitcuts.Handlers
{
    public class GetJitcutsHandler : EndpointWithoutRequest<List<JitCut>>
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override void Configure()
        {
            Get("/api/jitcuts");
            Verbs(Http.GET);
            AllowAnonymous();
        }

        public override async Task HandleAsync(CancellationToken ct)
        {
            Logger.Debug("GET => /api/jitcuts");
            // A new list copied from the registry's values, so it is empty rather than null when
            // nothing is registered.
            var result = JitcutManager.Get();
            await SendOkAsync(result, ct);
        }
    }
}
