using System.IO.Pipes;
using System.Runtime.CompilerServices;
using AppStream.ApplicationCatalogService.Model;
using suite.tests;
using VirtFsService.Appstream;
using Xunit;

namespace VirtFsService.Tests;

/// <summary>
/// AppstreamManager through the real AppstreamClient, to the catalog agent stand-in
/// (bin/appstream-catalog-agent) on the agent's pipe. Whether the user has an active session is
/// Windows' (terminal sessions): the tests say it through the manager's ActiveSessionResolver.
/// </summary>
public sealed class AppstreamTests : IDisposable
{
    private readonly RunningProgram _agent = SuiteProgram.Start("appstream-catalog-agent.exe", Path.GetTempPath());
    private readonly AppstreamClient _client = new();
    private readonly string _sid = $"S-1-5-21-{Random.Shared.Next()}-1001";

    public AppstreamTests()
    {
        AppstreamManager.ResetForTests();
        using var pipe = new NamedPipeClientStream(".", "D56C0258-2173-48D5-B0E6-1EC85AC67893");
        pipe.Connect(30_000);
    }

    public void Dispose()
    {
        AppstreamManager.ResetForTests();
        _agent.Dispose();
    }

    [Fact]
    public void AnApplicationIsSentOnceAndRemovedFromTheAgent()
    {
        AppstreamManager.ActiveSessionResolver = _ => true;

        AppstreamManager.AddApplication(_client, _sid, "app-1", "Notepad", @"C:\Windows\notepad.exe", "", @"C:\Windows", "");
        // The same launch path (other case and slashes), parameters and folder under another id is the same application.
        AppstreamManager.AddApplication(_client, _sid, "app-2", "Notepad 2", "c:/windows/NOTEPAD.EXE", " ", @"C:\Windows", "");

        var sent = Assert.Single(Published()).Item2;
        Assert.Equal("app-1", sent.Id);
        Assert.NotEmpty(sent.IconData); // the default icon
        AgentPrinted($"AddApplications {_sid}: app-1 'Notepad' C:\\Windows\\notepad.exe; the user has 1");

        Assert.True(AppstreamManager.RemoveApps(_client, _sid, new List<Application> { sent }));
        Assert.Empty(Published());
        AgentPrinted($"RemoveApplications {_sid}: app-1; 1 removed, the user has 0");
        Assert.Single(_agent.Output.Split('\n'), line => line.StartsWith($"AddApplications {_sid}"));
    }

    [Fact]
    public void WithoutAnActiveSessionAnApplicationWaitsForTheLogonAndStopRemovesWhatWasSent()
    {
        AppstreamManager.ActiveSessionResolver = _ => false;
        AppstreamManager.AddApplication(_client, _sid, "app-1", "Calc", @"C:\calc.exe", "", "", "");
        Assert.Empty(Published());

        // At the user's logon the service replays what waited, once.
        Assert.True(AppstreamManager.SubmitPendingApplications(_client, _sid));
        Assert.Equal("app-1", Assert.Single(Published()).Item2.Id);
        Assert.False(AppstreamManager.SubmitPendingApplications(_client, _sid));

        // At stop: the sent one is removed from the agent, one still waiting is dropped.
        AppstreamManager.AddApplication(_client, _sid, "app-2", "Paint", @"C:\paint.exe", "", "", "");
        Assert.True(AppstreamManager.ClearTrackedApplications(_client));
        Assert.Empty(Published());
        AgentPrinted($"RemoveApplications {_sid}: app-1; 1 removed, the user has 0");
        Assert.False(AppstreamManager.SubmitPendingApplications(_client, _sid));
    }

    [Fact]
    public void StopGoesOnToTheNextUserWhenTheCatalogKeepsRefusingOneUsersRemoval()
    {
        AppstreamManager.ActiveSessionResolver = _ => true;
        var other = $"S-1-5-21-{Random.Shared.Next()}-1002";
        AppstreamManager.AddApplication(_client, _sid, "app-1", "Calc", @"C:\calc.exe", "", "", "");
        AppstreamManager.AddApplication(_client, other, "app-2", "Paint", @"C:\paint.exe", "", "", "");

        // The catalog answers every removal for _sid with an error, past the retries: the stop's
        // clean-up says it failed and still removes the other user's application.
        Assert.False(AppstreamManager.ClearTrackedApplications(new RefusingRemovals(_client, _sid)));
        AgentPrinted($"RemoveApplications {other}: app-2; 1 removed, the user has 0");
        Assert.Equal("app-1", Assert.Single(Published()).Item2.Id);
    }

    private List<Tuple<string, Application>> Published() =>
        _client.GetCurrentApplications().Where(a => a.Item1 == _sid).ToList();

    private void AgentPrinted(string line)
    {
        for (var i = 0; i < 100 && !_agent.Output.Contains(line); i++) Thread.Sleep(100);
        Assert.True(_agent.Output.Contains(line), $"The agent did not print: {line}\nIt printed:\n{_agent.Output}");
    }
}

/// <summary>
/// The catalog through the real client, but one user's removals are answered with a server error.
/// </summary>
internal sealed class RefusingRemovals(AppstreamClient client, string refusedSid) : IAppstreamClient
{
    public void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams,
        string workingDirectory, string iconData) =>
        client.AddApp(appId, userSid, displayName, launchPath, launchParams, workingDirectory, iconData);

    public Task<bool> AddApps(string userSid, List<Application> appList) => client.AddApps(userSid, appList);

    public List<Tuple<string, Application>> GetCurrentApplications() => client.GetCurrentApplications();

    public void RemoveApp(string userSid, string appId) => client.RemoveApp(userSid, appId);

    public Task<bool> RemoveApps(string userSid, List<Application> appList) =>
        userSid == refusedSid
            ? Task.FromException<bool>(new AppStreamServerException("The catalog is busy.", default))
            : client.RemoveApps(userSid, appList);
}

/// <summary>
/// The agent's pipe has one fixed name, a Unix socket in the temp folder here: this test run takes
/// a temp folder of its own (for the agents it starts too), so that another run's agent on the
/// machine is not the one it speaks to.
/// </summary>
internal static class OwnTempFolder
{
    [ModuleInitializer]
    internal static void Take()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"VirtFsService.Tests-{Environment.ProcessId}")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", dir + "/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
    }
}
