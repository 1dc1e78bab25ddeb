using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;
using Xunit;

namespace garretec_cloud_io.Tests;

/// <summary>
/// The path rules: which store a path names (CPath) and how each store's path is taken apart and
/// put together.
/// </summary>
public class PathTests
{
    [Fact]
    public void CPath_picks_the_store_from_the_prefix()
    {
        Assert.True(CPath.IsS3("S3://bkt/a.txt") && CPath.IsS3("s3:bkt:a.txt"));
        Assert.True(CPath.IsAzure("AZ://ctr/a.txt") && CPath.IsAzure("az:ctr:a.txt") && CPath.IsAzure(@"az:\\ctr\a.txt"));
        Assert.True(CPath.IsGoogle("GS://gb/a.txt") && CPath.IsGoogle("gs:gb:a.txt") && CPath.IsGoogle(@"gs:\\gb\a.txt"));
        Assert.False(CPath.IsCloud("/tmp/a.txt") || CPath.IsCloud(@"C:\a.txt") || CPath.IsCloud("gsx/a.txt"));
        Assert.Equal(FileSystemCategory.Cloud, CPath.Category("GS://gb/a.txt"));
        Assert.Equal(FileSystemCategory.Win, CPath.Category("/tmp/a.txt"));
    }

    [Theory]
    [InlineData("S3://bkt/a/b.txt", "S3", "bkt", "a/b.txt")]
    [InlineData(@"S3:\\bkt\a\b.txt", "S3", "bkt", "a/b.txt")]
    [InlineData(@"S3:bkt:a\b.txt", "S3", "bkt", @"a\b.txt")]
    [InlineData("S3://bkt", "S3", "bkt", "")]
    [InlineData("AZ://ctr/a/b.txt", "AZ", "ctr", "a/b.txt")]
    [InlineData("az:ctr:a/b.txt", "AZ", "ctr", "a/b.txt")]
    [InlineData(@"az:c:\a.txt", "AZ", null, @"c:\a.txt")]
    [InlineData("GS://gb/a/b.txt", "GS", "gb", "a/b.txt")]
    [InlineData(@"gs:\\gb\a\b.txt", "GS", "gb", "a/b.txt")]
    [InlineData("gs:gb:a/b.txt", "GS", "gb", "a/b.txt")]
    [InlineData("GS://gb", "GS", "gb", "")]
    [InlineData("/tmp/a.txt", null, null, "/tmp/a.txt")]
    public void Each_store_parses_its_paths(string path, string cloud, string bucket, string key)
    {
        CPath.Parse(path, out var c, out var b, out var k);
        Assert.Equal((cloud, bucket, key), (c, b, k));
    }

    [Theory]
    [InlineData("S3://bkt/dir", "f.txt", "S3://bkt/dir/f.txt")]
    [InlineData("AZ://ctr/dir", "f.txt", "AZ://ctr/dir/f.txt")]
    [InlineData(@"az:\\ctr\dir", "f.txt", @"az:\\ctr\dir\f.txt")]
    [InlineData("GS://gb/dir", "f.txt", "GS://gb/dir/f.txt")]
    [InlineData("GS://gb", "sub/f.txt", "GS://gb/sub/f.txt")]
    [InlineData(@"gs:\\gb\dir", "f.txt", @"gs:\\gb\dir\f.txt")]
    [InlineData("gs:gb:dir", "f.txt", "gs:gb:dir/f.txt")]
    [InlineData("/tmp/dir", "f.txt", "/tmp/dir/f.txt")]
    public void Combine_keeps_the_form_of_the_first_path(string path1, string path2, string combined)
    {
        Assert.Equal(combined, CPath.Combine(path1, path2));
    }

    [Theory]
    [InlineData("S3://bkt/dir/f.txt", "S3://bkt/dir", "f.txt")]
    [InlineData("AZ://ctr/dir/f.txt", "AZ://ctr/dir", "f.txt")]
    [InlineData("GS://gb/dir/f.txt", "GS://gb/dir", "f.txt")]
    [InlineData("GS://gb/f.txt", "GS://gb", "f.txt")]
    [InlineData(@"gs:\\gb\dir\f.txt", @"gs:\\gb\dir", "f.txt")]
    [InlineData("/tmp/dir/f.txt", "/tmp/dir", "f.txt")]
    public void Directory_and_file_name_split_the_path(string path, string directory, string file)
    {
        Assert.Equal(directory, CPath.GetDirectoryName(path));
        Assert.Equal(file, CPath.GetFileName(path));
    }

    [Fact]
    public void Each_store_path_reports_its_own_cloud()
    {
        new S3Path().Parse("x", out var s3, out _, out _);
        new AzurePath().Parse("x", out var az, out _, out _);
        new GooglePath().Parse("x", out var gs, out _, out _);
        new WinPath().Parse("x", out var win, out _, out var key);
        Assert.Equal(("S3", "AZ", "GS", null, "x"), (s3, az, gs, win, key));
    }
}
