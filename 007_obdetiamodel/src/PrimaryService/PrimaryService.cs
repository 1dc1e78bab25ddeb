/*
 * Data shapes for agents and for batch package creation. Agent starts with an empty address, and
 * its username and password carry Crypted and PrintMask attributes.
 */
using System.Collections.Generic;
using garretec.system.security.cryptography;
using garretec.system.reflection;

namespace obdetia_model.PrimaryService
{
	public class Agent
	{
		public Agent()
		{
			AgentAddress = "";
		}

		public string AgentAddress { get; set; }

		[Crypted, PrintMask]
		public string AgentUsername { get; set; }

		[Crypted, PrintMask]
		public string AgentPassword { get; set; }
	}

	public class AgentForList
	{
		public string AgentAddress { get; set; }
		public AgentStatus? AgentStatus { get; set; }
		public string Version { get; set; }
	}

	public class CreatePackage : PackageCreateArgs
	{
		public CreatePackage()
		{
		}
	}

	public class CreatePackagesParams
	{
		public CreatePackagesParams()
		{
			// Starting with an empty list and an empty EmailInfo lets callers fill them without
			// null checks. CaptureRetryCount stays null unless it is set.
			CreatePackages = new List<CreatePackage>();
			EmailInfo = new EmailInfo();
		}
		public List<CreatePackage> CreatePackages { get; set; }
		public EmailInfo EmailInfo { get; set; }
		public int? CaptureRetryCount { get; set; }
	}

	public class EmailInfo
	{
		public string? MailServer { get; set; }
		public int? MailPort { get; set; }
		public bool? MailSsl { get; set; }
		public string? MailUsername { get; set; }
		public string? MailPassword { get; set; }
		public string? MailTo { get; set; }
		public string? MailFrom { get; set; }
	}
}
