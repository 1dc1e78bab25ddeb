using System.Net;
using System.Security;
using System.Security.Cryptography;
using garretec.system.security.cryptography;
using Xunit;

namespace garretec.system.security.cryptography.Tests;

public class Secret
{
    public string? Name { get; set; }
    [Crypted] public string? Password { get; set; }
    [Crypted] public SecureString? Token { get; set; }
    public Secret? Inner { get; set; }
    public List<Secret>? Children { get; set; }
}

public class Tagged
{
    [Crypted] public string? Password { get; set; }
    public List<string>? Tags { get; set; }
}

public class CryptoTests
{
    [Fact]
    public void FpCrypto_RoundTripsWithItsKey_AndNotWithAnother()
    {
        var cipher = FpCrypto.Encrypt("hello wörld", "a key")!;
        Assert.NotEqual("hello wörld", cipher);
        Assert.Equal("hello wörld", FpCrypto.Decrypt(cipher, "a key"));
        Assert.NotEqual(cipher, FpCrypto.Encrypt("hello wörld", "other key"));
        Assert.Equal("", FpCrypto.Decrypt(FpCrypto.Encrypt("", "a key"), "a key"));
        // Keys are padded/cut to 16 characters: two keys equal in their first 16 characters match.
        Assert.Equal("x", FpCrypto.Decrypt(FpCrypto.Encrypt("x", "0123456789abcdefZZ"), "0123456789abcdef"));
    }

    [Fact]
    public void PropertyCryptor_EncryptsOnlyCryptedMembers_InNestedObjectsAndLists_AndReverses()
    {
        var s = new Secret
        {
            Name = "n", Password = "pw-1", Token = new NetworkCredential("", "tk-1").SecurePassword,
            Inner = new Secret { Password = "pw-2" }, Children = [new Secret { Password = "pw-3" }],
        };
        PropertyCryptor.Encrypt(s, CryptoType.Aes, "key", true, true);
        Assert.Equal("n", s.Name);
        Assert.DoesNotContain("pw-1", s.Password);
        Assert.DoesNotContain("pw-2", s.Inner!.Password);
        Assert.DoesNotContain("pw-3", s.Children![0].Password);
        Assert.DoesNotContain("tk-1", new NetworkCredential("", s.Token).Password);

        // Encrypting twice leaves already encrypted values as they are.
        var once = s.Password;
        PropertyCryptor.Encrypt(s, CryptoType.Aes, "key", true, true);
        Assert.Equal(once, s.Password);

        PropertyCryptor.Decrypt(s, CryptoType.Aes, "key", true, true);
        Assert.Equal(("pw-1", "pw-2", "pw-3", "tk-1"), (s.Password, s.Inner.Password, s.Children[0].Password, new NetworkCredential("", s.Token).Password));
    }

    [Fact]
    public void PropertyCryptor_PassesOverListsOfStrings()
    {
        var t = new Tagged { Password = "pw-1", Tags = ["a", "b"] };
        PropertyCryptor.Encrypt(t, CryptoType.Aes, "key", true, true);
        Assert.DoesNotContain("pw-1", t.Password);
        PropertyCryptor.Decrypt(t, CryptoType.Aes, "key", true, true);
        Assert.Equal("pw-1", t.Password);
        Assert.Equal(["a", "b"], t.Tags);
    }

    [Fact]
    public void PropertyCryptor_WrongKeyIsReported_AndPlainValuesPassDecrypt()
    {
        var s = new Secret { Password = "pw-1" };
        PropertyCryptor.Encrypt(s, CryptoType.Aes, "key", true, true);
        var ex = Record.Exception(() => PropertyCryptor.Decrypt(s, CryptoType.Aes, "wrong", true, true));
        Assert.True(ex is CryptographicException or LwCryptographicException, ex?.ToString());

        var plain = new Secret { Password = "not encrypted" };
        PropertyCryptor.Decrypt(plain, CryptoType.Aes, "key", true, true);
        Assert.Equal("not encrypted", plain.Password);

        var untouched = new Secret { Password = "p" };
        PropertyCryptor.Encrypt(untouched, (CryptoType?)null, "key", true, true);
        Assert.Equal("p", untouched.Password);
    }
}
