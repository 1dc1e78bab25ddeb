using FastEndpoints;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Extensions.Logging;
using suite.tests;
using VirtFsService.Api.Jitcuts.Handlers;
using VirtFsService.Api.Jitcuts.Util;
using VirtFsService.Appstream;
using VirtFsService.Configuration;
using VirtFsService.Model;
using VirtFsService.VirtualFs;
using Xunit;

namespace VirtFsService.Tests;

/// <summary>
/// The jitcut handlers' clean-up, in-process on a jitcut put in JitcutManager (nothing in this
/// version adds one).
/// </summary>
public class JitcutTests
{
    private readonly string _root = SuiteProgram.NewTempFolder();
    private readonly RemovedEntries _fs = new();

    [Fact]
    public async Task CleanRequestRemovesShortcutsAndTheirFoldersButKeepsNoCleanupOnes()
    {
        var (jitcut, app, kept) = AddJitcut();
        var handler = Create<PostJitcutCleanRequestHandler>(new Log4NetLoggerFactory().GetLogger("test"), _fs);

        await handler.HandleAsync(new JitCut { PackagePath = jitcut.PackagePath.ToUpperInvariant() }, default);

        Assert.Equal(200, handler.HttpContext.Response.StatusCode);
        Assert.Equal(new[] { app.ShortcutLocation }, _fs.Paths);
        Assert.False(Directory.Exists(Path.Combine(_root, "Company")));
        Assert.True(app.Cleaned);
        Assert.False(kept.Cleaned);
        Assert.True(Directory.Exists(kept.CleanupDirs[0]));
        Assert.Same(jitcut, JitcutManager.TryGet(jitcut.PackagePath)); // cleaning keeps the jitcut

        var unknown = Create<PostJitcutCleanRequestHandler>(new Log4NetLoggerFactory().GetLogger("test"), _fs);
        await unknown.HandleAsync(new JitCut { PackagePath = Path.Combine(_root, "other.vhdx") }, default);
        Assert.Equal(404, unknown.HttpContext.Response.StatusCode);
    }

    [Fact]
    public async Task DeleteRemovesWhatIsNotYetCleanedAndForgetsTheJitcut()
    {
        var (jitcut, app, kept) = AddJitcut();
        app.Cleaned = true;
        var handler = Create<DeleteJitcutsHandler>(
            new ConfigurationManager(new ConfigModel(), false), _fs, new AppstreamClient());

        await handler.HandleAsync(new JitCut { PackagePath = jitcut.PackagePath }, default);

        Assert.Equal(200, handler.HttpContext.Response.StatusCode);
        Assert.Equal(new[] { kept.ShortcutLocation }, _fs.Paths);
        Assert.False(Directory.Exists(kept.CleanupDirs[0]));
        Assert.True(Directory.Exists(app.CleanupDirs[0]));
        Assert.Null(JitcutManager.TryGet(jitcut.PackagePath));
        Assert.DoesNotContain(jitcut, JitcutManager.Get());

        var again = Create<DeleteJitcutsHandler>(
            new ConfigurationManager(new ConfigModel(), false), _fs, new AppstreamClient());
        await again.HandleAsync(new JitCut { PackagePath = jitcut.PackagePath }, default);
        Assert.Equal(404, again.HttpContext.Response.StatusCode);
    }

    /// <summary>
    /// The handler in a request of its own (FastEndpoints' unit-test factory; the request's services
    /// hold the context accessor the factory looks up on its next use).
    /// </summary>
    private static T Create<T>(params object[] dependencies) where T : class, IEndpoint =>
        Factory.Create<T>(ctx => ctx.AddTestServices(s => s.AddHttpContextAccessor()), dependencies);

    /// <summary>
    /// A jitcut with a shortcut in Company/App (its folders, innermost first) and a NoCleanup one.
    /// </summary>
    private (JitCut, ShortCutInfo, ShortCutInfo) AddJitcut()
    {
        var appDir = Directory.CreateDirectory(Path.Combine(_root, "Company", "App")).FullName;
        var keptDir = Directory.CreateDirectory(Path.Combine(_root, "Kept")).FullName;
        var app = new ShortCutInfo
        {
            ShortcutLocation = Path.Combine(appDir, "App.lnk"),
            CleanupDirs = { appDir, Path.Combine(_root, "Company") }
        };
        var kept = new ShortCutInfo { ShortcutLocation = Path.Combine(keptDir, "Kept.lnk"), CleanupDirs = { keptDir }, NoCleanup = true };
        var jitcut = new JitCut { PackagePath = Path.Combine(_root, "app.vhdx"), UserSid = "S-1-5-21-1-1001", Shortcuts = { kept, app } };
        Assert.True(JitcutManager.TryAdd(jitcut));
        return (jitcut, app, kept);
    }

    /// <summary>The virtual file-system entries the handlers remove (the driver's side).</summary>
    private class RemovedEntries : IVirtualFsManager
    {
        public List<string> Paths { get; } = new();
        public void RemoveEntry(VirtualFsEntry entry) => Paths.Add(entry.Path);
        public void HandleLogon(int sessionId) => throw new NotSupportedException();
        public void RemoveAllowedSession(int sessionId) => throw new NotSupportedException();
        public void DeleteReparseDirectory(string userSid, string profilePath) => throw new NotSupportedException();
        public void Stop(bool waitForCompletion) => throw new NotSupportedException();
        public IList<VirtualFsEntry> GetMicroIsolationEntries() => throw new NotSupportedException();
        public void HandleProfileItem(VirtualFsEntry item, string userName) => throw new NotSupportedException();
    }
}
