using System.Text;
using obdetia_model;
using Xunit;

public class ModelTests
{
    static PackageXml Sample() => new()
    {
        Id = "p1", Uuid = Guid.NewGuid(), DisplayName = "Café", PackageType = PackageType.VhdxO,
        History = ["created", "updated"], Installers = ["setup.exe /q"], Icon = [1, 2, 3],
        DependencyIdList = ["d1", "d2"], DependencyNameList = ["one", "two"],
        Links = [new PackageLink { Location = "app.lnk", IconIndex = 2 }],
        FileAssociations = [new PackageFileAssociation { Extensions = [".txt"], LinkIndex = 1 }],
    };

    [Fact]
    public void ConverterKeepsEveryFieldBothWaysAndFixesVhdx()
    {
        var xml = Sample();
        var fap = PackageConverter.Convert(xml);
        Assert.Equal("created" + Environment.NewLine + "updated", fap.History);
        Assert.Equal(Convert.ToBase64String([1, 2, 3]), fap.Image);
        Assert.Equal("two", fap.Dependencies["d2"]);
        Assert.NotSame(xml.Links[0], fap.Links[0]);

        var back = PackageConverter.Convert(fap);
        Assert.Equal(xml.History, back.History);
        Assert.Equal(xml.Icon, back.Icon);
        Assert.Equal(xml.DependencyIdList, back.DependencyIdList);
        Assert.Equal(xml.DependencyNameList, back.DependencyNameList);
        Assert.Equal("app.lnk", back.Links[0].Location);
        Assert.Equal(".txt", back.FileAssociations[0].Extensions[0]);
        Assert.Equal(PackageType.VhdxO, back.PackageType);

        xml.PackageType = PackageType.Vhdx;
        Assert.Equal(PackageType.Vhd, PackageConverter.Convert(xml).PackageType);
        Assert.Null(PackageConverter.Convert((PackageXml)null));
    }

    [Fact]
    public void PackageXmlRoundTripsThroughFileAndStringAndReadsWindows1252()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "sub", "p.package.xml");
        PackageXmlSerializer.Save(Sample(), file);
        PackageXmlSerializer.Save(Sample(), file); // a second save replaces the file and leaves no .old
        Assert.False(File.Exists(file + ".old"));
        var text = File.ReadAllText(file);
        Assert.Contains("<Package Version=\"2\">", text);
        Assert.Contains("<PackageType>VhdxO</PackageType>", text);
        Assert.Equal("Café", PackageXmlSerializer.Load(file).DisplayName);
        Assert.Equal("p1", PackageXmlSerializer.LoadFromString(PackageXmlSerializer.SaveToString(Sample())).Id);
        Assert.Null(PackageXmlSerializer.LoadFromString(""));

        var cp1252 = Path.Combine(dir, "old.xml");
        File.WriteAllText(cp1252, text.Replace("utf-8", "Windows-1252"), Encoding.Latin1); // é is the same byte in both
        Assert.Equal("Café", PackageXmlSerializer.Load(cp1252).DisplayName);
        Assert.Throws<ArgumentException>(() => PackageXmlSerializer.Load(Path.Combine(dir, "missing.xml")));
    }

    [Fact]
    public void PackagesXmlAddAppendsToTheList()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "packages.xml");
        PackagesXmlSerializer.Add(Sample(), file);
        var second = Sample(); second.Id = "p2";
        PackagesXmlSerializer.Add(second, file);
        Assert.Equal(["p1", "p2"], PackagesXmlSerializer.Load(file).Select(x => x.Id));
        Assert.Equal(2, PackagesXmlSerializer.LoadFromString(PackagesXmlSerializer.SaveToString(PackagesXmlSerializer.Load(file))).Count);
    }

    [Fact]
    public void PackagesXmlAddTakesABareFileNameInTheCurrentFolder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var before = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            PackagesXmlSerializer.Add(Sample(), "packages.xml");
            var second = Sample(); second.Id = "p2";
            PackagesXmlSerializer.Add(second, "packages.xml");
        }
        finally
        {
            Directory.SetCurrentDirectory(before);
        }
        Assert.Equal(["p1", "p2"], PackagesXmlSerializer.Load(Path.Combine(dir, "packages.xml")).Select(x => x.Id));
        Assert.False(File.Exists(Path.Combine(dir, "packages.xml.old")));
    }
}

public class FactoryTests
{
    [Fact]
    public void NewRecordsTheTypeNameAndSizeByTheRules()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var disk = Path.Combine(dir, "app.vhdx");
        File.WriteAllBytes(disk, new byte[10]);
        File.WriteAllBytes(Path.Combine(dir, "app.exe"), new byte[5]);
        PackageXml New(PackageType type, string final) => PackageXmlFactory.New("app", type, disk, final,
            ["/x/setup.exe", null], ["/q", null], "me", null, null, 20, false, null, "2.x.5", null, null, null);

        var one = New(PackageType.VhdxO, disk);
        Assert.Equal("app.fa1", one.FileName);
        Assert.Equal(15, one.ActualSizeInBytes);
        Assert.Equal(["setup.exe /q"], one.Installers);
        Assert.Equal((2, 0, 5, 0), (one.VersionMajor, one.VersionMinor, one.VersionBuild, one.VersionRevision));
        Assert.Equal(PackageType.Vhd, New(PackageType.Vhdx, disk).PackageType);
        Assert.Equal(PackageType.Cloud, New(PackageType.Vhdx, "s3://bucket/app.vhdx").PackageType);
        Assert.Throws<ArgumentException>(() => PackageXmlFactory.New("app", PackageType.Vhd, disk + ".missing", disk,
            [], [], "me", null, null, 20, false, null, "", null, null, null));
    }
}
