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
    private readonly VirtualFsManager _fs = new(new Log4NetLoggerFactory().GetLogger("test"));

    [Fact]
    public async Task CleanRequestRemovesShortcutsAndTheirFoldersButKeepsNoCleanupOnes()
    {
        var (jitcut, app, kept) = AddJitcut();
        var handler = Create<PostJitcutCleanRequestHandler>(new Log4NetLoggerFactory().GetLogger("test"), _fs);

        await handler.HandleAsync(new JitCut { PackagePath = jitcut.PackagePath.ToUpperInvariant() }, default);

        Assert.Equal(200, handler.HttpContext.Response.StatusCode);
        Assert.False(File.Exists(app.ShortcutLocation));
        Assert.False(Directory.Exists(Path.Combine(_root, "Company")));
        Assert.True(app.Cleaned);
        Assert.False(kept.Cleaned);
        Assert.True(File.Exists(kept.ShortcutLocation));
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
        Assert.False(File.Exists(kept.ShortcutLocation));
        Assert.False(Directory.Exists(kept.CleanupDirs[0]));
        Assert.True(File.Exists(app.ShortcutLocation));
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
    /// A jitcut with a shortcut whose folders are Company/App and Company (innermost first) and a NoCleanup one.
    /// </summary>
    private (JitCut, ShortCutInfo, ShortCutInfo) AddJitcut()
    {
        var appDir = Directory.CreateDirectory(Path.Combine(_root, "Company", "App")).FullName;
        var keptDir = Directory.CreateDirectory(Path.Combine(_root, "Kept")).FullName;
        var app = new ShortCutInfo
        {
            ShortcutLocation = Path.Combine(_root, "App.lnk"),
            CleanupDirs = { appDir, Path.Combine(_root, "Company") }
        };
        File.WriteAllText(app.ShortcutLocation, "");
        var kept = new ShortCutInfo { ShortcutLocation = Path.Combine(keptDir, "Kept.lnk"), CleanupDirs = { keptDir }, NoCleanup = true };
        File.WriteAllText(kept.ShortcutLocation, "");
        var jitcut = new JitCut { PackagePath = Path.Combine(_root, "app.vhdx"), UserSid = "S-1-5-21-1-1001", Shortcuts = { kept, app } };
        Assert.True(JitcutManager.TryAdd(jitcut));
        return (jitcut, app, kept);
    }
}
