using System.Net;
using System.Security;
using garretec.arg_parser;
using garretec.system.security.cryptography;
using Xunit;

namespace garretec.arg_parser.Tests;

public enum Verb { Run, Stop }

public class ToolArgs
{
    [ArgCommand(0)] public Verb? Command { get; set; }
    [Arg(defaultValue: "def-name", "n")] public string? Name { get; set; }
    public int? Count { get; set; }
    [Arg(false, "v")] public bool? Verbose { get; set; }
    [Arg(Verb.Run)] public Verb? Mode { get; set; }
    [Crypted] public SecureString? Password { get; set; }
    public string? ArgFile { get; set; }
}

public class ArgsTests
{
    [Fact]
    public void Parse_ReadsCommandFlagsAliasesAndBools()
    {
        var a = Args.Parse<ToolArgs>(["stop", "/n", "\"x y\"", "/COUNT", "3", "/v", "/Mode", "stop"]);
        Assert.Equal(Verb.Stop, a.Command);
        Assert.Equal("x y", a.Name);
        Assert.Equal(3, a.Count);
        Assert.True(a.Verbose);
        Assert.Equal(Verb.Stop, a.Mode);

        // A bool flag takes a following true/false, otherwise the next token stays a flag.
        var b = Args.Parse<ToolArgs>(["/Verbose", "false", "/Count", "1"]);
        Assert.False(b.Verbose);
        Assert.Equal(1, b.Count);
        Assert.Null(b.Command);
    }

    [Fact]
    public void Parse_RejectsUnknownFlagsAndNumericEnums()
    {
        var ex = Assert.Throws<Exception>(() => Args.Parse<ToolArgs>(["/Nope", "1"]));
        Assert.Contains("/Nope", ex.Message);
        Assert.Null(Args.Parse<ToolArgs>(["/Nope", "1"], allowInvalidFlags: true).Name);
        Assert.Throws<ArgumentException>(() => Args.Parse<ToolArgs>(["/Mode", "1"]));
        Assert.ThrowsAny<Exception>(() => Args.Parse<ToolArgs>(["/Count", "many"]));
    }

    [Fact]
    public void ArgFile_CommandLineWinsOverFile_DefaultsFillTheRest_SecretsRoundTrip()
    {
        var dir = Directory.CreateTempSubdirectory("argfile").FullName;
        var file = Path.Combine(dir, "args.json");
        Func<string?, string?> enc = s => FpCrypto.Encrypt(s, "k1"), dec = s => FpCrypto.Decrypt(s, "k1");

        ArgFile.Save(new ToolArgs { ArgFile = file, Count = 5, Mode = Verb.Stop, Password = new NetworkCredential("", "pw").SecurePassword },
            o => ((ToolArgs)o).ArgFile!, _ => enc);
        Assert.DoesNotContain("\"pw\"", File.ReadAllText(file));

        var a = ArgFile.Load<ToolArgs>(["run", "/ArgFile", file, "/Count", "7"], o => ((ToolArgs)o).ArgFile!, _ => dec, out _, out _);
        Assert.Equal(Verb.Run, a.Command);
        Assert.Equal(7, a.Count);
        Assert.Equal(Verb.Stop, a.Mode);
        Assert.Equal("pw", new NetworkCredential("", a.Password).Password);
        Assert.Equal("def-name", a.Name);
        Assert.False(a.Verbose);
    }

    [Fact]
    public void Unparse_GivesWhatParseReads_AndMasksSecrets()
    {
        var a = new ToolArgs { Command = Verb.Stop, Name = "a b", Count = 2, Verbose = true, Password = new NetworkCredential("", "pw").SecurePassword };
        var again = Args.Parse<ToolArgs>(CommandLine.Split(Args.Unparse(new ToolArgs { Command = a.Command, Name = a.Name, Count = a.Count, Verbose = a.Verbose }, false)));
        Assert.Equal((a.Command, a.Name, a.Count, a.Verbose), (again.Command, again.Name, again.Count, again.Verbose));
        var masked = Args.Unparse(a, true);
        Assert.Contains("/Password \"xxx\"", masked);
        Assert.DoesNotContain("pw", masked);
    }

    [Theory]
    [InlineData("a \"b c\" d", new[] { "a", "b c", "d" })]
    [InlineData(@"/Path ""C:\x y\\"" /q", new[] { "/Path", @"C:\x y\", "/q" })]
    [InlineData(@"a\\\""b c\d", new[] { @"a\""b", @"c\d" })]
    [InlineData("  \"\"  x ", new[] { "", "x" })]
    public void CommandLineSplit_FollowsTheWindowsRules(string line, string[] expected)
    {
        Assert.Equal(expected, CommandLine.Split(line));
    }
}
