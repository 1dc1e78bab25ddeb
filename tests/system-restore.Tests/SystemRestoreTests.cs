using suite.tests;
using Xunit;

namespace system_restore.Tests;

/// <summary>
/// Every command is Windows' System Restore (WMI through Microsoft.Management.Infrastructure,
/// SrClient.dll, the service manager, the registry): here each run ends at that call, and the
/// stack shows which call the command reached.
/// </summary>
public class SystemRestoreTests
{
    private readonly string folder = SuiteProgram.NewTempFolder();

    private (int ExitCode, string Output) Run(params string[] args) => SuiteProgram.Run("system-restore.exe", folder, args);

    [Fact]
    public void HelpListsTheCommandsAndTheTypes()
    {
        var (exitCode, output) = Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("Add RestorePoint", output);
        Assert.Contains("RestoreTypes  : ApplicationInstall, ApplicationUninstall, Restore, Checkpoint", output);
    }

    [Theory]
    [InlineData("MsManagementInfraSystemRestoreUtil.CreateRestorePoint", "Add", "RestorePoint", "/Description", "x", "/EventType", "EndSystemChange", "/RestoreType", "ApplicationInstall")]
    [InlineData("SystemRestore.DeleteRestorePoint(Int32", "Remove", "RestorePoint", "/SequenceNumber", "1")]
    // A description is looked up among the restore points first.
    [InlineData("SystemRestore.DeleteRestorePoint(String", "Remove", "RestorePoint", "/Description", "x", "/SequenceNumber", "1")]
    [InlineData("MsManagementInfraSystemRestoreUtil.ListRestorePoints", "List", "RestorePoint")]
    [InlineData("SystemRestore.GetRestorePoint(Int32", "Get", "RestorePoint", "/SequenceNumber", "1")]
    [InlineData("SystemRestore.Enable", "Enable", "/VolumeLetter", "c:\\")]
    [InlineData("MsManagementInfraSystemRestoreUtil.Disable", "Disable")]
    [InlineData("SystemRestore.SetFrequency", "Set", "Frequency", "/Frequency", "0")]
    [InlineData("SystemRestore.GetFrequency", "Get", "Frequency")]
    [InlineData("MsManagementInfraSystemRestoreUtil.Restore(Int32", "Restore", "/SequenceNumber", "1")]
    [InlineData("SystemRestore.Restore(String", "Restore", "/Description", "x", "/SequenceNumber", "1")]
    [InlineData("MsManagementInfraSystemRestoreUtil.GetLastRestoreStatus", "Get", "LastStatus")]
    [InlineData("SystemRestore.SetDisableSr", "Set", "DisableSr", "/DisableSr", "true")]
    [InlineData("SystemRestore.GetDisableSr", "Get", "DisableSr")]
    public void EachCommandReachesItsWindowsCall(string frame, params string[] args)
    {
        var (exitCode, output) = Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.Contains("fatal error", output);
        Assert.Contains("at system_restore." + frame, output);
    }

    [Theory]
    [InlineData("description cannot be null or empty", "Add", "RestorePoint")]
    [InlineData("description cannot be null or empty", "Restore")]
    [InlineData("unexpected command 'Add' subcommand 'Frequency'", "Add", "Frequency")]
    public void BadCommandsStopBeforeAnyWindowsCall(string error, params string[] args)
    {
        var (exitCode, output) = Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.Contains(error, output);
        Assert.DoesNotContain("MsManagementInfraSystemRestoreUtil", output);
    }
}
