/*
 * Background service that logs a message once a second until its stopping token is cancelled. It
 * replaces the base start and stop logic with its own linked cancellation source and task:
 * StartAsync creates both and StopAsync cancels and waits on them, so StartAsync must run before
 * StopAsync has anything to stop.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace agent_service.Sample;

public class ServiceSample : BackgroundService
{
    private Task _executingTask;
    private CancellationTokenSource _stoppingCts;

    public ServiceSample(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger<ServiceSample>();
    }

    public ILogger Logger { get; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.LogInformation($"SampleService.ExecuteAsync.Begin");

        // The callback runs when the token is cancelled and only writes a log line.
        stoppingToken.Register(callback: () =>
        {
            Logger.LogInformation($"SampleService.ExecuteAsync.Registered w stopping token.  We're stopping now!");
        });
        
        while (!stoppingToken.IsCancellationRequested)
        {
            Logger.LogInformation($"SampleService.ExecuteAsync is doing background work.");
            // Passing the token lets a stop request end the one-second wait at once instead of
            // after it elapses.
            await Task.Delay(millisecondsDelay: 1000, stoppingToken);
        }

        Logger.LogInformation($"SampleService.ExecuteAsync.End");
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation($"SampleService.StartAsync.Begin");

        // Linking to the start token means either the host's token or a later Cancel from
        // StopAsync stops the loop.
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _executingTask = ExecuteAsync(_stoppingCts.Token);
        // A task that has already completed is returned so the host sees its result or exception
        // at once; otherwise startup returns without waiting for the endless loop.
        if (_executingTask.IsCompleted)
        {
            Logger.LogInformation($"SampleService.StartAsync.completed == true, returning _executingTask");
            return _executingTask;
        }

        Logger.LogInformation($"SampleService.StartAsync.completed == false, returning Task.CompletedTask");
        return Task.CompletedTask;
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation($"SampleService.StopAsync.Begin");

        // StopAsync can be called without a prior StartAsync; then there is nothing to cancel or
        // wait for.
        if (_executingTask == null)
        {
            Logger.LogInformation($"SampleService.StopAsync._executingTask == null, done");
            return;
        }
        try
        {
            Logger.LogInformation($"SampleService.StopAsync._stoppingCts.Cancel();");

            _stoppingCts?.Cancel();
        }
        finally
        {
            // Delay(-1) never ends on its own, so this waits until the loop finishes or the host's
            // stop token is cancelled, whichever comes first.
            await Task.WhenAny(_executingTask, Task.Delay(-1, cancellationToken)).ConfigureAwait(false);
        }
    }
}
