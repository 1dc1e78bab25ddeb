using Xunit;

namespace garretec_cloud_io.Tests;

/// <summary>
/// The File and Directory subcommands of garretec-cloud-io against each store, run as a user runs them.
/// </summary>
[Collection("stores")]
public class ProgramTests
{
    private readonly Stores _stores;

    public ProgramTests(Stores stores) => _stores = stores;

    [Fact]
    public void Version_prints_the_version_alone()
    {
        var (code, output) = _stores.Run("version");
        Assert.Equal(0, code);
        Assert.Equal("1.0.0.0 .net", output);
    }

    [Fact]
    public void File_commands_on_the_local_disk() => FileCommands(_stores.Dir("local-files"), _stores.Dir("local-files2"), Array.Empty<string>());

    [Fact]
    public void File_commands_on_S3() => FileCommands("S3://bkt/files", "S3://bkt2", _stores.S3Args);

    [Fact]
    public void File_commands_on_Azure() => FileCommands("AZ://ctr/files", "AZ://ctr2", _stores.AzureArgs);

    [Fact]
    public void File_commands_on_Google() => FileCommands("GS://gb/files", "GS://gb2", _stores.GoogleArgs);

    [Fact]
    public void Directory_commands_on_the_local_disk() => DirectoryCommands(_stores.Dir("local-dirs"), Array.Empty<string>(), Array.Empty<string>());

    [Fact]
    public void Directory_commands_on_S3() => DirectoryCommands("S3://bkt/dirs", new[] { "bkt", "bkt2" }, _stores.S3Args);

    [Fact]
    public void Directory_commands_on_Azure() => DirectoryCommands("AZ://ctr/dirs", new[] { "ctr", "ctr2" }, _stores.AzureArgs);

    [Fact]
    public void Directory_commands_on_Google() => DirectoryCommands("GS://gb/dirs", new[] { "gb", "gb2" }, _stores.GoogleArgs);

    [Fact]
    public void Directory_GetRegion_on_S3() =>
        Assert.Equal((0, "us-east-1"), Run(_stores.S3Args, "Directory", "GetRegion", "/Folder", "S3://bkt/dir"));

    private (int Code, string Output) Run(string[] credentials, params string[] args) => _stores.Run(args.Concat(credentials).ToArray());

    private void FileCommands(string folder, string otherFolder, string[] credentials)
    {
        string text = folder + "/text.txt", bytes = folder + "/bytes.bin", uploaded = folder + "/up.txt", copied = otherFolder + "/copied.txt";
        string local = Path.Combine(_stores.Dir("upload"), "up.txt");
        File.WriteAllText(local, "uploaded");

        Assert.Equal(0, Run(credentials, "File", "WriteText", "/File", text, "/Contents", "some text").Code);
        Assert.Equal("some text", Run(credentials, "File", "ReadText", "/File", text).Output);
        Assert.Equal(0, Run(credentials, "File", "WriteBytes", "/File", bytes, "/Contents", "AAEC/w==").Code);
        Assert.Equal("AAEC/w==", Run(credentials, "File", "ReadBytes", "/File", bytes).Output);

        Assert.Equal(0, Run(credentials, "File", "Upload", "/Source", local, "/Destination", uploaded).Code);
        Assert.Equal((1, "True"), Run(credentials, "File", "Exists", "/File", uploaded));
        Assert.Equal((0, "False"), Run(credentials, "File", "Exists", "/File", folder + "/missing.txt"));

        var info = Run(credentials, "File", "GetInfo", "/File", uploaded).Output.Split(Environment.NewLine);
        Assert.Equal(new[] { uploaded, "8" }, info[1..]);

        Assert.Equal(0, Run(credentials, "File", "Copy", "/Source", uploaded, "/Destination", copied, "/Overwrite").Code);
        string downloaded = Path.Combine(_stores.Dir("download"), Guid.NewGuid().ToString("N"), "copied.txt");
        Assert.Equal(0, Run(credentials, "File", "Download", "/Source", copied, "/Destination", downloaded, "/Overwrite").Code);
        Assert.Equal("uploaded", File.ReadAllText(downloaded));

        Assert.Equal(0, Run(credentials, "File", "Delete", "/File", uploaded).Code);
        Assert.Equal((0, "False"), Run(credentials, "File", "Exists", "/File", uploaded));
    }

    private void DirectoryCommands(string folder, string[] buckets, string[] credentials)
    {
        string dir = folder + "/dir";
        Assert.Equal(0, Run(credentials, "Directory", "Create", "/Folder", dir).Code);
        Assert.Equal((1, "True"), Run(credentials, "Directory", "Exists", "/Folder", dir));
        Assert.Equal((0, "False"), Run(credentials, "Directory", "Exists", "/Folder", folder + "/missing"));
        Assert.Equal(dir, Run(credentials, "Directory", "GetInfo", "/Folder", dir).Output.Split(Environment.NewLine)[1]);

        Run(credentials, "File", "WriteText", "/File", dir + "/a.txt", "/Contents", "a");
        Run(credentials, "File", "WriteText", "/File", dir + "/sub/b.txt", "/Contents", "b");

        Assert.Equal(new[] { dir + "/a.txt" }, Lines(Run(credentials, "Directory", "GetFiles", "/Folder", dir)));
        Assert.Equal(new[] { dir + "/a.txt", dir + "/sub/b.txt" },
            Lines(Run(credentials, "Directory", "GetFiles", "/Folder", dir, "/SearchOption", "AllDirectories")));
        Assert.Equal(new[] { dir + "/sub/b.txt" },
            Lines(Run(credentials, "Directory", "GetFiles", "/Folder", dir, "/SearchPattern", "b*", "/SearchOption", "AllDirectories")));
        Assert.Equal(new[] { dir + "/sub" }, Lines(Run(credentials, "Directory", "GetFolders", "/Folder", dir)));
        Assert.Equal(buckets, Lines(Run(credentials, "Directory", "GetBuckets", "/Folder", folder)));

        string local = Path.Combine(_stores.Dir("download"), Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run(credentials, "Directory", "Download", "/Source", dir, "/Destination", local).Code);
        Assert.Equal("b", File.ReadAllText(Path.Combine(local, "sub", "b.txt")));

        Assert.Equal(0, Run(credentials, "Directory", "Delete", "/Folder", dir, "/Recursive").Code);
        Assert.Equal((0, "False"), Run(credentials, "Directory", "Exists", "/Folder", dir));
    }

    private static string[] Lines((int Code, string Output) result)
    {
        Assert.Equal(0, result.Code);
        return result.Output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
