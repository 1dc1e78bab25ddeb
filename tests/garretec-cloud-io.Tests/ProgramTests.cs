using System.Globalization;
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

    [Fact]
    public void Copy_and_Upload_without_Overwrite_keep_the_file_on_S3() => OverwriteOff("S3://bkt/keep", _stores.S3Args);

    [Fact]
    public void Copy_and_Upload_without_Overwrite_keep_the_file_on_Azure() => OverwriteOff("AZ://ctr/keep", _stores.AzureArgs);

    [Fact]
    public void Copy_and_Upload_without_Overwrite_keep_the_file_on_Google() => OverwriteOff("GS://gb/keep", _stores.GoogleArgs);

    [Fact]
    public void Directory_Exists_on_S3_finds_a_folder_past_the_first_thousand_keys()
    {
        // One list call answers with at most 1000 keys; "many/..." sorts before "zzz/".
        using (var http = new HttpClient())
            Parallel.For(0, 1001, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                i => http.PutAsync($"{_stores.S3Args[5]}/bkt2/many/{i:0000}.txt", new StringContent("x")).Result.EnsureSuccessStatusCode());
        Assert.Equal(0, Run(_stores.S3Args, "File", "WriteText", "/File", "S3://bkt2/zzz/f.txt", "/Contents", "f").Code);
        Assert.Equal((1, "True"), Run(_stores.S3Args, "Directory", "Exists", "/Folder", "S3://bkt2/zzz"));
    }

    [Fact]
    public void File_Exists_on_Azure_needs_the_whole_name()
    {
        Assert.Equal(0, Run(_stores.AzureArgs, "File", "WriteText", "/File", "AZ://ctr/names/report.txt", "/Contents", "r").Code);
        Assert.Equal((0, "False"), Run(_stores.AzureArgs, "File", "Exists", "/File", "AZ://ctr/names/report"));
    }

    [Fact]
    public void Directory_Download_on_Azure_takes_the_files_at_the_container_root()
    {
        Assert.Equal(0, Run(_stores.AzureArgs, "File", "WriteText", "/File", "AZ://ctr2/root.txt", "/Contents", "root").Code);
        string local = Path.Combine(_stores.Dir("download"), Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run(_stores.AzureArgs, "Directory", "Download", "/Source", "AZ://ctr2", "/Destination", local).Code);
        Assert.Equal("root", File.ReadAllText(Path.Combine(local, "root.txt")));
    }

    [Fact]
    public void Directory_Download_on_the_local_disk_keeps_names_that_repeat_the_source()
    {
        // Relative paths, taken from the program's working folder, where "tree" also names what lies below it.
        Directory.CreateDirectory(Path.Combine(_stores.Temp, "tree", "tree"));
        File.WriteAllText(Path.Combine(_stores.Temp, "tree", "tree", "tree.txt"), "t");
        Assert.Equal(0, _stores.Run("Directory", "Download", "/Source", "tree", "/Destination", "copy").Code);
        Assert.Equal("t", File.ReadAllText(Path.Combine(_stores.Temp, "copy", "tree", "tree.txt")));
    }

    [Fact]
    public void GetInfo_gives_UTC_times_outside_the_UTC_zone()
    {
        // A zone far from UTC, with no summer time.
        var tokyo = new Dictionary<string, string> { ["TZ"] = "Asia/Tokyo" };
        DateTime from = DateTime.UtcNow.AddMinutes(-5);
        foreach (var (folder, credentials) in new[] { ("S3://bkt/zone", _stores.S3Args), ("AZ://ctr/zone", _stores.AzureArgs) })
        {
            Assert.Equal(0, Run(credentials, "Directory", "Create", "/Folder", folder).Code);
            Assert.Equal(0, Run(credentials, "File", "WriteText", "/File", folder + "/f.txt", "/Contents", "f").Code);
            foreach (var args in new[] { new[] { "File", "GetInfo", "/File", folder + "/f.txt" }, new[] { "Directory", "GetInfo", "/Folder", folder } })
            {
                var (code, output, _) = _stores.Run(tokyo, args.Concat(credentials).ToArray());
                Assert.Equal(0, code);
                Assert.InRange(DateTime.Parse(output.Split(Environment.NewLine)[0], CultureInfo.CurrentCulture), from, DateTime.UtcNow.AddMinutes(5));
            }
        }
    }

    [Fact]
    public void The_log_hides_the_Azure_SAS_given_on_the_command_line()
    {
        var (code, output, log) = _stores.Run(new Dictionary<string, string>(), new[] { "File", "Exists", "/File", "AZ://ctr/none.txt" }.Concat(_stores.AzureArgs).ToArray());
        Assert.Equal((0, "False"), (code, output));
        Assert.Contains("args        : File Exists", log);
        Assert.DoesNotContain(Stores.AzureSas, log);
    }

    private (int Code, string Output) Run(string[] credentials, params string[] args) => _stores.Run(args.Concat(credentials).ToArray());

    private void OverwriteOff(string folder, string[] credentials)
    {
        string source = folder + "/new.txt", existing = folder + "/old.txt";
        string local = Path.Combine(_stores.Dir("upload"), "new.txt");
        File.WriteAllText(local, "new");
        Assert.Equal(0, Run(credentials, "File", "WriteText", "/File", source, "/Contents", "new").Code);
        Assert.Equal(0, Run(credentials, "File", "WriteText", "/File", existing, "/Contents", "old").Code);

        Assert.NotEqual(0, Run(credentials, "File", "Copy", "/Source", source, "/Destination", existing).Code);
        Assert.NotEqual(0, Run(credentials, "File", "Upload", "/Source", local, "/Destination", existing).Code);
        Assert.Equal("old", Run(credentials, "File", "ReadText", "/File", existing).Output);
    }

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
        Assert.Equal(new[] { dir + "/a.txt" }, Lines(Run(credentials, "Directory", "GetFiles", "/Folder", dir, "/SearchPattern", "a.txt")));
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
