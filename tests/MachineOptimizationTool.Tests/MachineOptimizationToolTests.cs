using System.Diagnostics;
using Xunit;

namespace MachineOptimizationTool.Tests;

public class MachineOptimizationToolTests
{
    private static readonly string Exe = FindExe();

    private static string FindExe()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "bin", "MachineOptimizationTool.exe");
    }

    /// <summary>Runs the tool (always with -norestart unless asked for help) and returns what it printed.</summary>
    private static string Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private static string Template(string steps)
    {
        var dir = Directory.CreateTempSubdirectory("mot").FullName;
        var file = Path.Combine(dir, "template.xml");
        File.WriteAllText(file, $"<?xml version=\"1.0\"?><template version=\"2.0\"><group name=\"g\">{steps.Replace("{dir}", dir)}</group></template>");
        return file;
    }

    private static string Step(string name, string action, string conditions = "") =>
        $"<step name=\"{name}\" description=\"d-{name}\">{conditions}<action>{action}</action></step>";

    [Fact]
    public void RunsShellExecuteAndCustomCheckSteps_DepthFirst_WithConditions()
    {
        var file = Template(
            Step("write", "<type>ShellExecute</type><command>sh -c \"echo Done &gt;&gt; {dir}/out.txt\"</command>") +
            "<group>" + Step("count", "<type>Custom Check</type><target>Disk Count</target><params><noLess>1</noLess><noGreater>99</noGreater></params>") + "</group>" +
            Step("space", "<type>Custom Check</type><target>Disk Space</target><params><noLess>1</noLess><noGreater>5</noGreater></params>") +
            Step("program", "<type>Custom Check</type><target>Installed Program</target><params><programName>x</programName></params>") +
            Step("gated", "<type>ShellExecute</type><command>touch {dir}/gated.txt</command>", "<conditions><condition><type>Command</type></condition></conditions>") +
            Step("wmi", "<type>ShellExecute</type><command>touch {dir}/wmi.txt</command>", "<conditions><condition><type>WMI query</type><query>select * from Win32_Process</query><operator>Result is not Empty</operator></condition></conditions>") +
            Step("missing", "<type>ShellExecute</type><command>/no/such/program</command>") +
            Step("slow", "<type>ShellExecute</type><command>sleep 10</command>") +
            Step("unknown", "<type>Nothing</type>") +
            Step("broken", "<kind>ShellExecute</kind>"));

        var output = Run("-norestart", "-t", "1", file);

        Assert.Equal("Done\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(file)!, "out.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "gated.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "wmi.txt")));
        string[] expected =
        [
            "SUCCESS:\twrite\td-write",
            "count\td-count\tExpected Result: No Less Than 1 and No Greater Than 99\tActualResult:",
            "space\td-space\tExpected Result: No Less Than 1 GB and No Greater Than 5 GB\tActualResult:",
            "FAILURE\tCannot execute Custom_Check: the action is not currently supported.",
            "SKIPPED\tCannot execute ShellExecute action: gated; Blocked by the defined condition.",
            "FAILURE: Error attempting to check condition",
            "SKIPPED\tCannot execute ShellExecute action: wmi;",
            "FAILURE:\tmissing\td-missing\t",
            "FAILURE:\tslow\td-slow\tsleep did not finish within 1000 ms.",
            "Failed to create a valid action",
            "Machine Optimization processing complete.",
        ];
        var at = 0;
        foreach (var line in expected)
        {
            at = output.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(at >= 0, $"'{line}' not found in order in:\n{output}");
        }
        Assert.DoesNotContain("Restarting", output);
    }

    [Fact]
    public void CommentInAGroup_IsPassedOver()
    {
        var file = Template(
            Step("first", "<type>ShellExecute</type><command>touch {dir}/first.txt</command>") +
            "<!-- the second step writes its own file -->" +
            Step("second", "<type>ShellExecute</type><command>touch {dir}/second.txt</command>"));

        var output = Run("-norestart", file);

        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "second.txt")), output);
        Assert.Contains("Machine Optimization processing complete.", output);
    }

    [Fact]
    public void SystemEnvironmentCondition_SkipsItsStep()
    {
        var file = Template(
            Step("env", "<type>ShellExecute</type><command>touch {dir}/env.txt</command>",
                "<conditions><condition><type>System environment</type></condition></conditions>"));

        var output = Run("-norestart", file);

        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "env.txt")));
        Assert.Contains("SKIPPED\tCannot execute ShellExecute action: env; Blocked by the defined condition.", output);
    }

    [Fact]
    public void WindowsStepKinds_ReportFailureHere()
    {
        var file = Template(
            Step("service", "<type>Service</type><params><serviceName>x</serviceName><startMode>Disabled</startMode></params>") +
            Step("task", "<type>SchTasks</type><params><taskName>\\x</taskName><status>Disabled</status></params>") +
            Step("delkey", "<type>Registry</type><command>DeleteKey</command><params><keyName>hklm\\software\\x</keyName></params>") +
            Step("load", "<type>Registry</type><command>Load</command><params><keyName>hklm\\h</keyName><fileName>x.dat</fileName></params>"));
        var output = Run("-norestart", file);
        foreach (var name in new[] { "service", "task", "delkey", "load" })
            Assert.Contains($"FAILURE:\t{name}\td-{name}\t", output);
        Assert.Contains("Could not delete registry key.", output);
    }

    [Fact]
    public void Arguments_HelpTimeoutAndTemplateChecks()
    {
        Assert.Contains("[-d] [-h] [-norestart] [-t seconds] template", Run("-h"));
        Assert.Contains("ERROR\tMissing template file name.", Run("-norestart"));
        Assert.Contains("does not exist", Run("-norestart", "/no/such/template.xml"));

        var malformed = Path.Combine(Directory.CreateTempSubdirectory("mot").FullName, "bad.xml");
        File.WriteAllText(malformed, "<template><group>");
        Assert.Contains("failed to load with error", Run("-norestart", malformed));

        var file = Template(Step("echo", "<type>ShellExecute</type><command>echo hi</command>"));
        // -t followed by a flag: no value, the default is used and -d still counts.
        var noValue = Run("-norestart", "-t", "-d", file);
        Assert.Contains("WARNING\tThe timeout parameter was specified without a value; defaults will be used.", noValue);
        Assert.Contains("DEBUG\tRun: echo hi", noValue);
        Assert.Contains("SUCCESS:\techo", noValue);
        // A value that is no number is reported, and the following argument is still the template.
        Assert.Contains("specified with an invalid value", Run("-norestart", "-t", "soon", file));
        // -q keeps the console quiet; the log beside the program still gets the lines.
        Assert.Equal("", Run("-q", "-norestart", "-t", "30", file));
        Assert.Contains("SUCCESS:\techo", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Exe)!, "MachineOptimizationTool.log")));
    }
}
