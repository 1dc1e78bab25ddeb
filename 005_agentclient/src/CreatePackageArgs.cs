/*
 * Arguments for Create Package: inherited package fields plus arg file, crypto settings and agent
 * connection; null connection values fall back to the arg file, then the default address.
 */
using agent_client.Internal;

using obdetia_model;

using garretec.arg_parser;
using garretec.log;
using garretec.system.reflection;
using garretec.system.security.cryptography;


namespace agent_client
{
	internal class CreatePackageArgs : PackageCreateArgs
	{
		public CreatePackageArgs()
		{
		}

		public string ArgFile { get; set; }
		public CryptoType? Crypto { get; set; }
		public string CryptoKey { get; set; }
		public string AgentAddress { get; set; }
		[Crypted] [PrintMask] public string AgentUsername { get; set; }
		[Crypted] [PrintMask] public string AgentPassword { get; set; }
	}
}
