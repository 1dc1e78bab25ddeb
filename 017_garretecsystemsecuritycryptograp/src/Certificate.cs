using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace garretec.system.security.cryptography;

/// <summary>
/// Manages self signed certificates
/// </summary>
public static class Certificate
{
	/// <summary>
	/// Creates a self signed certificate that lasts 10 years and persists its private key with a custom password
	/// </summary>
	/// <param name="pfxFile">the fullname of the pfx file to create</param>
	/// <param name="friendlyName">the friendly name of the certificate (if null then we will use the filename of the pfxfile)</param>
	/// <param name="password">the password for the pfx file.  (Note: we encodeb the private key only.  The certificate is not encryptioned though remains public)</param>
	public static void CreateSelfSigned(string pfxFile, string? friendlyName, string? password)
	{
		// A null name falls back to the file name without extension, e.g. "certs/web.pfx" gives
		// "web".
		if (friendlyName == null)
		{
			friendlyName = Path.GetFileNameWithoutExtension(pfxFile);
		}


		// now add these to certificatess
		//
		SubjectAlternativeNameBuilder sanBuilder = new();
		sanBuilder.AddIpAddress(IPAddress.Loopback);
		sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
					

		// The name becomes the CN text as is, so it must be valid distinguished-name syntax.
		X500DistinguishedName dn = new("CN=" + friendlyName);

		using RSA rsa = RSA.Create(2048);

		CertificateRequest request = new(dn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

		X509KeyUsageFlags flags = X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature;
		request.CertificateExtensions.Add(new X509KeyUsageExtension(flags, false));

		// 2. EKU: server authentication
		// Note: some people say this is not necessary

		OidCollection oidCol1 = [new Oid("1.3.6.1.5.5.7.3.1")];
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oidCol1, false));

		// this adds a loopback ip which is needed for my auto tls, https server
		//
		request.CertificateExtensions.Add(sanBuilder.Build(false));

			
		// Starting one day back lets clocks that run slightly behind accept it; 3650 days is about
		// ten years.
		DateTime notBefore = DateTime.UtcNow.AddDays(-1);
		DateTime notAfter = DateTime.UtcNow.AddDays(3650);

		X509Certificate2 cert = request.CreateSelfSigned(notBefore, notAfter);
		// Setting FriendlyName throws PlatformNotSupportedException off Windows.
		if (OperatingSystem.IsWindows()) cert.FriendlyName = friendlyName; // this saves on you having to type in a friendlyname every time

		// The password protects the private key in the PFX; a null password exports it without
		// one.
		byte[] pfxBytes = cert.Export(X509ContentType.Pfx, password);

		string? dir = Path.GetDirectoryName(pfxFile);

		// A bare file name gives no directory, so the file is written to the current directory.
		if (!string.IsNullOrEmpty(dir))
		{
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
		}

		// Any existing file at this path is overwritten.
		File.WriteAllBytes(pfxFile, pfxBytes);

	}
}
