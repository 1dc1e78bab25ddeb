using Xunit;

namespace VirtFsService.Tests;

public class ServiceTests
{
    [Fact]
    public async Task StartsLogsStreamsItsLogAndStopsCleanly()
    {
        using var service = new RunningService();

        // GET api/logs streams the newest <temp>/ProfileUnity/*VirtFsService.txt.
        var log = await service.Http.GetStringAsync("/api/logs");
        Assert.Contains("Virtual FileSystem management service starting in debug mode.", log);
        Assert.Single(Directory.GetFiles(Path.Combine(service.Temp, "ProfileUnity"), "*_VirtFsService.txt"));

        Assert.Equal(0, service.Stop());
        var logFile = Directory.GetFiles(Path.Combine(service.Temp, "ProfileUnity")).Single();
        Assert.Contains("Stop request received", File.ReadAllText(logFile));
    }
}
