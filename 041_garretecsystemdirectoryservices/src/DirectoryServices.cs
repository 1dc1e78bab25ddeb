/*
 * Routes account operations by splitting the account string with ParseUsername. A non-empty domain
 * before a backslash or after an @ sends the call to DomainDirectoryServices with the split user
 * and domain. Any other string goes unsplit to MachineDirectoryServices. ConfigureServiceUser
 * chains existence, optional creation, Administrators membership and the service logon right, in
 * that order. LocalSecurityAuthority resolves a name to a SID with LookupAccountName and reads or
 * adds rights through the LSA policy API. No state is kept between calls, since each method builds
 * its own contexts, handles and buffers.
 */
using garretec.log;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace garretec.system.directory_services
{
	public static class DirectoryServices
	{
		/// <summary>
		/// Returns the account's SID as a string. The local branch looks up the string exactly as
		/// passed, while the domain branch looks up only the user part inside the named domain;
		/// both throw ArgumentException when the account is not found.
		/// </summary>
		public static string GetSid(string username)
		{
			Log.MethodParams(username);

			ParseUsername(username, out string user, out string domain);
			// user is null only for null input or when nothing stands after the backslash or
			// before the @, as in "CORP\". An empty string leaves user as "" and passes this
			// check. The same test guards each public routing method below.
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			string sid = domain == null
				? MachineDirectoryServices.GetSid(username)
				: DomainDirectoryServices.GetSid(user, domain);

			return sid;
		}

		public static void CreateUser(string username, string password, string group = null, string description = null)
		{
			// The password is replaced by asterisks before logging, but null stays null, so the
			// log still shows whether a password was given.
			Log.MethodParams(username, password == null ? null : "********", group, description);
			
			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			if (domain == null)
			{
				MachineDirectoryServices.CreateUser(username, password, group, description);
			}
			else
			{
				DomainDirectoryServices.CreateUser(user, domain, password, group, description);
			}
		}

		public static void DeleteUser(string username)
		{
			Log.MethodParams(username);

			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			if (domain == null)
			{
				MachineDirectoryServices.DeleteUser(username);
			}
			else
			{
				DomainDirectoryServices.DeleteUser(user, domain);
			}
		}

		public static void DeleteUserProfile(string username, string sid)
		{
			Log.MethodParams(username);
			
			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}
			if (sid == null)
			{
				throw new ArgumentException("sid is null");
			}

			// The username only selects the branch: the local profile is found by the SID alone,
			// and a domain account always ends in NotSupportedException once both checks pass.
			if (domain == null)
			{
				MachineDirectoryServices.DeleteUserProfile(sid);
			}
			else
			{
				throw new NotSupportedException("DeleteUserProfile is not ?yet? support for domain user accounts");
			}
		}

		public static bool UserExists(string username)
		{
			Log.MethodParams(username);
			
			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			// Both branches report a missing account as false instead of throwing.
			return domain == null 
				? MachineDirectoryServices.UserExists(username)
				: DomainDirectoryServices.UserExists(user, domain);
		}

		public static void AddToGroup(string username, string group)
		{
			Log.MethodParams(username, group);
			
			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			// Both branches throw ArgumentException when either the user or the group cannot be
			// found.
			if (domain == null)
			{
				MachineDirectoryServices.AddToGroup(username, group);
			}
			else
			{
				DomainDirectoryServices.AddToGroup(user, domain, group);
			}
		}

		public static bool IsUserInGroup(string username, string group)
		{
			Log.MethodParams(username, group);
			
			ParseUsername(username, out string user, out string domain);
			if (user == null)
			{
				throw new ArgumentException(nameof(user) + " is null");
			}

			// A missing user or group throws ArgumentException rather than returning false.
			return domain == null 
				? MachineDirectoryServices.IsUserInGroup(username, group)
				: DomainDirectoryServices.IsUserInGroup(user, domain, group);
		}
		
		/// Parses a Windows username string and splits it into user and domain components.
		public static void ParseUsername(string s, out string user, out string domain)
		{
			// These defaults cover the no-separator case: "alice" yields user "alice" and no
			// domain, null yields a null user, and "" returns early with user "" and no domain.
			user = s;
			domain = null;

			if (string.IsNullOrEmpty(s))
			{
				return;
			}

			// Backslash format (DOMAIN\USER)
			int i = s.IndexOf('\\');
			// The backslash is tested first, so "CORP\bob@dev" splits into domain "CORP" and user
			// "bob@dev".
			if (i >= 0)
			{
				// Splits at the first backslash, so "CORP\alice" gives domain "CORP" and user
				// "alice", and "CORP\a\b" gives user "a\b".
				domain = s.Substring(0, i);
				user = s.Substring(i + 1);

				// An empty domain, as in "\alice", becomes null, so the account is treated as
				// local.
				if (string.IsNullOrEmpty(domain))
				{
					domain = null;
				}
				// An empty user, as in "CORP\", becomes null, which makes every caller throw
				// ArgumentException.
				if (string.IsNullOrEmpty(user))
				{
					user = null;
				}
				return;
			}

			// UPN format (user@domain)
			i = s.IndexOf('@');
			if (i >= 0)
			{
				// Splits at the first @, so "alice@corp" gives user "alice" and domain "corp".
				// "alice@" leaves no domain, and "@corp" leaves no user.
				user = s.Substring(0, i);
				domain = s.Substring(i + 1);

				if (string.IsNullOrEmpty(domain))
				{
					domain = null;
				}
				if (string.IsNullOrEmpty(user))
				{
					user = null;
				}
			}
		}
		
		/// Ensures an account exists, is in the Administrators group and has the Log On as a 
		/// Service right.
		public static void ConfigureServiceUser(string username, string password, string description = null)
		{
			Log.MethodParams(username, password == null ? null : "********", description);

			// if `username` is empty or null then caller is using LocalSystem, which doesn't need anything done here.
			if (string.IsNullOrEmpty(username))
			{
				return;
			}

			// Create the user if it does not exist and a password was given
			if (!UserExists(username) && password != null)
			{
				// Without a password an absent account is not created, and the membership check
				// below then throws ArgumentException for it.
				CreateUser(username, password, null, description);
			}
			
			// Ensure user is in Administrators group - prevents "denied" errors
			if (!IsUserInGroup(username, "Administrators"))
			{
				// Each step is tested before it is applied, so calling this again for an already
				// configured account changes nothing.
				AddToGroup(username, "Administrators");
			}

			// Ensure user has "Log On As A Service" right
			if (!LocalSecurityAuthority.HasRight(username, "SeServiceLogonRight"))
			{
				// The right is checked and granted by resolving the full username string through
				// LookupAccountName, not the parsed user and domain.
				LocalSecurityAuthority.SetRight(username, "SeServiceLogonRight");
			}
		}
	}
	
	/// <summary>
	/// Domain counterparts of the machine operations. Every method opens a PrincipalContext for the
	/// named domain and finds principals by identity within it.
	/// </summary>
	internal static class DomainDirectoryServices
	{
		public static string GetSid(string username, string domain)
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			var userPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity( context, username) as System.DirectoryServices.AccountManagement.Principal;

			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find user '{username}' in domain '{domain}'");
			}

			return userPrincipal.Sid.ToString();
		}
		
		public static void CreateUser(
			string user, 
			string domain, 
			string password, 
			string group = null, 
			string description = null
		)
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			var userPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity( context, user);
			
			// Check if does not exist - silently skip if exists already
			var groupPrincipal = string.IsNullOrEmpty(group) ? null : System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context, group);
			// An existing user ends the call with no change to its password, description or group,
			// although the group lookup above has already run.
			if (userPrincipal != null) return;
		
			// does not exist - add
			userPrincipal = new System.DirectoryServices.AccountManagement.UserPrincipal(context, user, password, true);
			if (!string.IsNullOrEmpty(description))
			{
				userPrincipal.Description = description;
			}
			// The user is saved before the group is changed, so the group's member list receives a
			// stored principal. A null group skips both of the following steps.
			userPrincipal.Save();
			
			groupPrincipal?.Members.Add(userPrincipal);
			((System.DirectoryServices.AccountManagement.Principal)groupPrincipal)?.Save();
		}
		
		public static void DeleteUser(string user, string domain) 
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			var userPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context, user) as System.DirectoryServices.AccountManagement.Principal;

			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find user '{user}' in domain '{domain}'");
			}
			
			userPrincipal.Delete();
		}
		
		public static bool UserExists(string user, string domain) 
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			return System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context, user) != null;
		}
		
		public static void AddToGroup(string user, string domain, string group)
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			var userPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context, user);
			var groupPrincipal = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context, group);

			// The user is checked first, so when both are missing the error names the user.
			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find user '{user}' in domain '{domain}'");
			}
			if (groupPrincipal == null)
			{
				throw new ArgumentException($"could not find group '{group}' in domain '{domain}'");
			}

			groupPrincipal.Members.Add(userPrincipal);
			groupPrincipal.Save();
		}
		
		public static bool IsUserInGroup(string user, string domain, string group)
		{
			var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domain);
			var userPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context, user);
			var groupPrincipal = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context, group);

			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find user '{user}' in domain '{domain}'");
			}
			if (groupPrincipal == null)
			{
				throw new ArgumentException($"could not find group '{group}' in domain '{domain}'");
			}

			return userPrincipal.IsMemberOf(groupPrincipal);
		}
	}

	#region LocalSecurityAuthority

	/// <summary>
	/// Reads and grants account rights in the local security policy through advapi32. SetRight and
	/// GetRights follow the same sequence: resolve the name to a SID, open the policy with a fixed
	/// access mask, act on it, then close the handle.
	/// </summary>
	public static class LocalSecurityAuthority
	{
		/// <summary>
		/// Returns the Win32 code of the last step, which is 0 when the right was added. A non-zero
		/// code from the policy calls is raised through IfErrorThrowErrorMessage.
		/// </summary>
		public static long SetRight(string accountName, string privilegeName)
		{
			Log.MethodParams(accountName, privilegeName);
			
			int winErrorCode;
			var sid = System.IntPtr.Zero;
			int sidSize = 0;
			System.Text.StringBuilder domainName = new System.Text.StringBuilder();
			int nameSize = 0;
			int accountType = 0;

			// This first call passes no SID buffer and zero sizes. It fails, but writes the needed
			// byte count into sidSize and the needed name length into nameSize, which size the
			// buffers below.
			LookupAccountName(string.Empty, accountName, sid, ref sidSize, domainName, ref nameSize, ref accountType);
			domainName = new System.Text.StringBuilder(nameSize);
			sid = System.Runtime.InteropServices.Marshal.AllocHGlobal(sidSize);

			// The second call fills sid and domainName, and the empty system name means the local
			// computer.
			bool result = LookupAccountName(string.Empty, accountName, sid, ref sidSize, domainName, ref nameSize, ref accountType);
			System.Console.WriteLine("LookupAccountName result = " + result);
			System.Console.WriteLine("IsValidSid: " + IsValidSid(sid));
			System.Console.WriteLine("LookupAccountName domainName: " + domainName);
			if (!result)
			{
				winErrorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				IfErrorThrowErrorMessage(winErrorCode, "LookupAccountName failed: " + winErrorCode);
				return winErrorCode;
			}
			else
			{
				// A zeroed LSA_UNICODE_STRING names the local system as the policy target.
				LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
				// All thirteen flags together give the mask 0x1FFF, which is bits 0 through 12.
				LSA_AccessPolicy access = LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION
					| LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION
					| LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION
					| LSA_AccessPolicy.POLICY_TRUST_ADMIN
					| LSA_AccessPolicy.POLICY_CREATE_ACCOUNT
					| LSA_AccessPolicy.POLICY_CREATE_SECRET
					| LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE
					| LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS
					| LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS
					| LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN
					| LSA_AccessPolicy.POLICY_SERVER_ADMIN
					| LSA_AccessPolicy.POLICY_LOOKUP_NAMES
					| LSA_AccessPolicy.POLICY_NOTIFICATION;
				LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES();
				objAttrs.Length = 0;
				objAttrs.RootDirectory = System.IntPtr.Zero;
				objAttrs.Attributes = 0;
				objAttrs.SecurityDescriptor = System.IntPtr.Zero;
				objAttrs.SecurityQualityOfService = System.IntPtr.Zero;

				uint ntStatus;
				var LSA_PolicyHandle = new System.IntPtr(); //Handle to the policy
				// LsaOpenPolicy returns an NTSTATUS. Converting it gives a Win32 code, where 0
				// means the policy handle is usable.
				winErrorCode = LsaNtStatusToWinError(LsaOpenPolicy(ref systemName, ref objAttrs, (int)access, out LSA_PolicyHandle));
				if (winErrorCode != 0)
				{
					IfErrorThrowErrorMessage(winErrorCode, "OpenPolicy failed: " + winErrorCode);
				}
				else
				{
					// Now that the policy has been opened we can set the log on as a service for the given account sid
					LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
					userRights[0] = new LSA_UNICODE_STRING();
					userRights[0].Buffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(privilegeName);
					// Lengths count bytes of UTF-16 text, and MaximumLength also counts the
					// terminator: "SeServiceLogonRight" has 19 characters, giving 38 and 40.
					userRights[0].Length = (ushort)(privilegeName.Length * 2);
					userRights[0].MaximumLength = (ushort)((privilegeName.Length + 1) * 2);

					ntStatus = LsaAddAccountRights(LSA_PolicyHandle, sid, userRights, 1);
					if (ntStatus != 0)
					{
						winErrorCode = LsaNtStatusToWinError(ntStatus);
						IfErrorThrowErrorMessage(winErrorCode, "LsaAddAccountRights failed ntStatus: " + ntStatus + " winErrorCode: " + winErrorCode);
					}
					LsaClose(LSA_PolicyHandle);
				}

				FreeSid(sid);
			}
			return winErrorCode;
		}

		/// <summary>
		/// Returns the names of rights assigned to the account. An account with none yields an
		/// empty list, while a failed lookup, policy open or enumeration throws Win32Exception.
		/// </summary>
		public static IList<string> GetRights(string accountName)
		{
			Log.MethodParams(accountName);
			
			IList<string> rights = new List<string>();
			int winErrorCode;
			string errorMessage;
			long ntStatus;

			var sid = System.IntPtr.Zero;
			int sidSize = 0;
			System.Text.StringBuilder domainName = new System.Text.StringBuilder();
			int nameSize = 0;
			int accountType = 0;

			LookupAccountName(string.Empty, accountName, sid, ref sidSize, domainName, ref nameSize, ref accountType);
			domainName = new System.Text.StringBuilder(nameSize);
			sid = System.Runtime.InteropServices.Marshal.AllocHGlobal(sidSize);

			if (!LookupAccountName(string.Empty, accountName, sid, ref sidSize, domainName, ref nameSize, ref accountType))
			{
				ntStatus = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				errorMessage = "LookupAccountName failed: " + ntStatus;
				throw new System.ComponentModel.Win32Exception((int)ntStatus, errorMessage);
			}
			else
			{
				LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
				LSA_AccessPolicy access = LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION
					| LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION
					| LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION
					| LSA_AccessPolicy.POLICY_TRUST_ADMIN
					| LSA_AccessPolicy.POLICY_CREATE_ACCOUNT
					| LSA_AccessPolicy.POLICY_CREATE_SECRET
					| LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE
					| LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS
					| LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS
					| LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN
					| LSA_AccessPolicy.POLICY_SERVER_ADMIN
					| LSA_AccessPolicy.POLICY_LOOKUP_NAMES
					| LSA_AccessPolicy.POLICY_NOTIFICATION;
				LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES();
				objAttrs.Length = 0;
				objAttrs.RootDirectory = System.IntPtr.Zero;
				objAttrs.Attributes = 0;
				objAttrs.SecurityDescriptor = System.IntPtr.Zero;
				objAttrs.SecurityQualityOfService = System.IntPtr.Zero;

				long lsaResult;
				var lsaPolicyHandle = new System.IntPtr(); //Handle to the policy
				var openPolicyResult = LsaOpenPolicy(ref systemName, ref objAttrs, (int)access, out lsaPolicyHandle);
				lsaResult = LsaNtStatusToWinError(openPolicyResult);
				
				if (lsaResult != 0)
				{
					errorMessage = $"OpenPolicy failed: {lsaResult}.";
					throw new System.ComponentModel.Win32Exception((int)lsaResult, errorMessage);
				}
				else
				{
					try
					{
						int rightsCount;
						//Next we'll start enumerating the Account Rights

						lsaResult = LsaNtStatusToWinError(LsaEnumerateAccountRights(lsaPolicyHandle, sid, out System.IntPtr rightsPtr, out rightsCount));
						if (lsaResult != 0)
						{
							const long STATUS_OBJECT_NAME_NOT_FOUND = 2;
							// A converted code of 2 is returned as an empty list rather than
							// thrown.
							if (lsaResult == STATUS_OBJECT_NAME_NOT_FOUND)
							{
								return new List<string>();
							}
							else
							{
								errorMessage = $"LsaEnumerateAccountRights failed: {lsaResult}";
								throw new System.ComponentModel.Win32Exception((int)lsaResult, errorMessage);
							}
						}

						// ToInt32 runs only in a 32-bit process, where the address fits, and the
						// walk below uses long arithmetic in both cases.
						long tStruct = System.Environment.Is64BitProcess ? rightsPtr.ToInt64() : rightsPtr.ToInt32();
						//Get all the Account Rights that were returned
						for (var arrayIndex = 0; arrayIndex < rightsCount; arrayIndex++)
						{
							LSA_UNICODE_STRING rStruct = (LSA_UNICODE_STRING)System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(tStruct), typeof(LSA_UNICODE_STRING));
							string str = System.Runtime.InteropServices.Marshal.PtrToStringAuto(rStruct.Buffer);
							rights.Add(str);
							// The stride is the marshaled entry size: 8 bytes in a 32-bit process,
							// and 16 in a 64-bit one, where the two ushort fields are padded so
							// the pointer is aligned.
							tStruct += System.Runtime.InteropServices.Marshal.SizeOf(rStruct);
						}
					}
					finally
					{
						// The finally block closes the policy handle on every exit from the try,
						// including the early empty-list return and thrown errors.
						LsaClose(lsaPolicyHandle);
					}
				}
			}

			FreeSid(sid); //Free up memory that was assigned to store the Sid.
			return rights;
		}
		
		/// <summary>
		/// List.Contains compares ordinally, so the name must match exactly, case included, for
		/// example "SeServiceLogonRight".
		/// </summary>
		public static bool HasRight(string accountName, string privilegeName)
		{
			Log.MethodParams(accountName, privilegeName);
			
			var rights = GetRights(accountName);
			return rights.Contains(privilegeName);
		}

		/// <summary>
		/// Does nothing for 0. Any other code becomes a System.Exception carrying the given text,
		/// the code and the system message for that code.
		/// </summary>
		private static void IfErrorThrowErrorMessage(long exitCode, string message)
		{
			if (exitCode != 0)
			{
				throw new System.Exception($"{message}.  Exit code was: {exitCode}.  Message was: {new System.ComponentModel.Win32Exception((int)exitCode).Message}.");
			}
		}

		/// <summary>
		/// Field order and sizes must match the native counted string, because instances are passed
		/// to and read back from advapi32.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LSA_UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			public System.IntPtr Buffer;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LSA_OBJECT_ATTRIBUTES
		{
			public int Length;
			public System.IntPtr RootDirectory;
			public readonly LSA_UNICODE_STRING ObjectName;
			public uint Attributes;
			public System.IntPtr SecurityDescriptor;
			public System.IntPtr SecurityQualityOfService;
		}

		/// <summary>
		/// The enum is backed by long, but every value fits in 32 bits, so the cast to int for
		/// LsaOpenPolicy keeps the mask intact.
		/// </summary>
		[System.Flags]
		private enum LSA_AccessPolicy : long
		{
			POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
			POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
			POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
			POLICY_TRUST_ADMIN = 0x00000008L,
			POLICY_CREATE_ACCOUNT = 0x00000010L,
			POLICY_CREATE_SECRET = 0x00000020L,
			POLICY_CREATE_PRIVILEGE = 0x00000040L,
			POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
			POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
			POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
			POLICY_SERVER_ADMIN = 0x00000400L,
			POLICY_LOOKUP_NAMES = 0x00000800L,
			POLICY_NOTIFICATION = 0x00001000L
		}

		[DllImport("advapi32.dll", EntryPoint = "LsaOpenPolicy")]
		private static extern uint LsaOpenPolicy(
			ref LSA_UNICODE_STRING systemName,
			ref LSA_OBJECT_ATTRIBUTES objectAttributes,
			int desiredAccess,
			out System.IntPtr policyHandle);

		[DllImport("advapi32.dll", EntryPoint = "LsaAddAccountRights", SetLastError = true)]
		private static extern uint LsaAddAccountRights(System.IntPtr policyHandle, System.IntPtr accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);
		
		[DllImport(@"advapi32", EntryPoint = @"FreeSid")]
		private static extern void FreeSid(System.IntPtr pSid);

		//Start with the LookupAccountName API
		
		[DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool LookupAccountName(
			string lpSystemName,
			string lpAccountName,        
			System.IntPtr psid,
			ref int cbsid,                
			System.Text.StringBuilder domainName,
			ref int cbdomainLength,       
			ref int use
		);
		
		[DllImport(@"advapi32.dll", EntryPoint = @"IsValidSid")]
		static extern bool IsValidSid(System.IntPtr pSid);
		
		[DllImport(@"advapi32.dll", EntryPoint = @"LsaClose")]
		static extern long LsaClose(
			System.IntPtr objectHandle
		);

		[DllImport(@"kernel32.dll", EntryPoint = @"GetLastError")]
		static extern int GetLastError();

		[DllImport(@"advapi32.dll", EntryPoint = @"LsaNtStatusToWinError")]
		static extern int LsaNtStatusToWinError(
			uint status
		);

		[DllImport(@"advapi32.dll", EntryPoint = @"LsaEnumerateAccountRights", SetLastError=true)]
		static extern uint LsaEnumerateAccountRights(
			System.IntPtr policyHandle,
			System.IntPtr accountSid,
			out System.IntPtr userRightsPtr,
			out int countOfRights
		);
	}

	#endregion
}
