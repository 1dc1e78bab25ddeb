using System.Security.Cryptography;
using System.Text;
using VirtFsService.Api.Authentication;
using Xunit;

namespace VirtFsService.Tests;

public class AuthServiceTests
{
    /// <summary>A client's EncryptedPid, as the README tells: Base64 of IV + AES-256-CBC(pid).</summary>
    public static string EncryptPid(string pid, string key)
    {
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(key);
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(pid), iv)]);
    }

    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public async Task TheOwnPidEncryptedWithTheKeyIsAccepted()
    {
        var pid = Environment.ProcessId;
        Assert.Equal(pid, await new AuthService().CredentialsAreValid(EncryptPid(pid.ToString(), Key), Key));
    }

    [Fact]
    public async Task ABadEncryptedPidIsRefused()
    {
        var other = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        foreach (var encrypted in new[]
                 {
                     EncryptPid(Environment.ProcessId.ToString(), other), // another key
                     EncryptPid(int.MaxValue.ToString(), Key),            // no such process
                     Environment.ProcessId.ToString(),                    // not encrypted
                 })
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new AuthService().CredentialsAreValid(encrypted, Key));
        }
    }
}
