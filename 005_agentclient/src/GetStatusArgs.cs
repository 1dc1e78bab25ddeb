/*
 * Arguments for Get Status: an optional arg file with its crypto settings and the agent
 * connection, whose null values fall back to the arg file.
 */
using agent_client.Internal;

using garretec.arg_parser;
using garretec.log;
using garretec.system.reflection;
using garretec.system.security.cryptography;


namespace agent_client
{
	internal class GetStatusArgs
	{
		public GetStatusArgs()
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
