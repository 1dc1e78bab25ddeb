/*
 * Arguments for Create ArgFile: the inherited package fields plus arg file path, crypto settings
 * and agent connection, which Program copies into an ArgumentsFile and writes out.
 */
using agent_client.Internal;

using obdetia_model;

using garretec.arg_parser;
using garretec.system.reflection;
using garretec.system.security.cryptography;


namespace agent_client
{
	public class CreateArgFileArgs : PackageCreateArgs
	{
		public CreateArgFileArgs()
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
