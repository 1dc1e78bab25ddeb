/*
 * Serves GET /api/mappeddirectories by turning each "source,target" string in the
 * MappedDirectories setting into a RedirectInfo. Each entry is split at its first comma only and
 * both halves are trimmed. Entries without a comma are logged as warnings and left out, and an
 * empty setting yields an empty list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using Ninject.Extensions.Logging;
using VirtFsService.Api.RegistryRedirects.Models;
using VirtFsService.Model;
using VirtFsService.Properties;

namespace VirtFsService.Api.MappedDirectories.Handlers
{
    public class GetMappedDirectoriesHandler : EndpointWithoutRequest<List<RedirectInfo>>
    {
        private readonly ILogger _logger;

        public GetMappedDirectoriesHandler(ILogger logger)
        {
            _logger = logger;
        }

        public override void Configure()
        {
            Get("/api/mappeddirectories");
            Verbs(Http.GET);
            AllowAnonymous();
        }

        public override async Task HandleAsync(CancellationToken ct)
        {
            _logger.Debug("GET => /api/mappeddirectories");

            var mappedDirectories = Settings.Default.MappedDirectories;

            var result = new List<RedirectInfo>();

            if (mappedDirectories.Count == 0)
            {
                await SendOkAsync(new List<RedirectInfo>(), ct);
                return;
            }

            foreach (string entry in mappedDirectories)
            {
                // The limit of 2 keeps later commas in the target: " C:\A , D:\B,x " gives Source
                // "C:\A" and Target "D:\B,x".
                string[] parts = entry.Split(new[] { ',' }, 2);
                if (parts.Length == 2)
                {
                    result.Add(new RedirectInfo
                    {
                        Source = parts[0].Trim(),
                        Target = parts[1].Trim(),
                    });
                }
                else
                {
                    // A bad entry is skipped rather than failing the whole request.
                    _logger.Warn("Invalid MappedDirectories entry format: " + entry);
                }
            }
            _logger.Debug($"Returning {result.Count} mapped directory entries.");
            await SendOkAsync(result, ct);
        }
    }
}
