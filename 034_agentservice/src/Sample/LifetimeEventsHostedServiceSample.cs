/*
 * Hooks the host's start, stopping and stopped events, logging each one. It marks the service busy
 * as soon as it is constructed, and once the host has started it runs the system-restore check.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace agent_service.Sample;

using agent_service.Internal;

internal class LifetimeEventsHostedServiceSample : IHostedService
{
    private readonly IHostApplicationLifetime _appLifetime;

    public LifetimeEventsHostedServiceSample(ILogger<LifetimeEventsHostedServiceSample> logger, IHostApplicationLifetime appLifetime)
    {
        _logger = logger;
        _appLifetime = appLifetime;
        // The busy flag is set during construction, before the host has started.
        StatusController.SetIsBusy(true);
    }
    private readonly ILogger _logger;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The callbacks are only registered here; OnStarted runs later, when the host signals that
        // startup has finished.
        _appLifetime.ApplicationStarted.Register(OnStarted);
        _appLifetime.ApplicationStopping.Register(OnStopping);
        _appLifetime.ApplicationStopped.Register(OnStopped);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private void OnStarted()
    {
        _logger.LogInformation("OnStarted has been called.");

        // Runs only after the host has fully started.
        SystemRestoreVerifier.VerifyRestore();
    }

    private void OnStopping()
    {
        _logger.LogInformation("OnStopping has been called.");
    }

    private void OnStopped()
    {
        _logger.LogInformation("OnStopped has been called.");
    }
}
