using garretec.system.file_db;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using Xunit;

namespace garretec.system.file_db.Tests;

public class Agent
{
    public string? Id { get; set; }
    [Crypted][PrintMask] public string? Password { get; set; }
    public int Port { get; set; }
}

public class FileDbTests
{
    private static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory("filedb").FullName, "db.json");

    [Fact]
    public void ListFileDb_AddRemoveSave_KeepsSecretsEncryptedOnDisk()
    {
        var file = NewFile();
        var a = new Agent { Id = "a", Password = "pw-a", Port = 1 };
        ListFileDb<Agent>.Add(a, file, CryptoType.Aes, "key", true, true);
        ListFileDb<Agent>.Add(new Agent { Id = "b", Password = "pw-b", Port = 2 }, file, CryptoType.Aes, "key", true, true);
        Assert.Equal("pw-a", a.Password);
        Assert.DoesNotContain("pw-a", File.ReadAllText(file));

        ListFileDb<Agent>.Remove("a", nameof(Agent.Id), file, CryptoType.Aes, "key", true, true);
        ListFileDb<Agent>.Remove("zz", nameof(Agent.Id), file, CryptoType.Aes, "key", true, true);
        var list = ListFileDb<Agent>.Get(file, CryptoType.Aes, "key", false, true, true)!;
        Assert.Equal(("b", "pw-b", 2), (list.Single().Id, list.Single().Password, list.Single().Port));

        Assert.Equal("xxx", ListFileDb<Agent>.Get(file, CryptoType.Aes, "key", true, true, true)!.Single().Password);

        ListFileDb<Agent>.Save([new Agent { Id = "c" }], file, CryptoType.Aes, "key", true, true);
        Assert.Equal("c", ListFileDb<Agent>.Get(file, CryptoType.Aes, "key", null, true, true)!.Single().Id);
        ListFileDb<Agent>.Clear(file);
        Assert.Empty(ListFileDb<Agent>.Get(file, CryptoType.Aes, "key", null, true, true)!);
        ListFileDb<Agent>.Save(null!, file, null, null!, false, false);
        Assert.False(File.Exists(file));
        Assert.Null(ListFileDb<Agent>.Get(file, null, null!, null, false, false));
    }

    [Fact]
    public void FileDb_CreateGetDelete_WithMask()
    {
        var file = NewFile();
        var a = new Agent { Id = "a", Password = "pw-a", Port = 9 };
        FileDb<Agent>.Create(a, file, CryptoType.Aes, "key", true, true);
        Assert.Equal("pw-a", a.Password);
        Assert.DoesNotContain("pw-a", File.ReadAllText(file));
        var got = FileDb<Agent>.Get(file, CryptoType.Aes, "key", false, true, true);
        Assert.Equal(("a", "pw-a", 9), (got.Id, got.Password, got.Port));
        var masked = FileDb<Agent>.Get(file, CryptoType.Aes, "key", true, true, true);
        Assert.Equal(("a", "xxx"), (masked.Id, masked.Password));
        FileDb<Agent>.Delete(file);
        Assert.Null(FileDb<Agent>.Get(file, CryptoType.Aes, "key", false, true, true));
    }
}
