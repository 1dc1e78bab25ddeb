/*
 * Performs local-machine account operations. Creation, deletion, existence checks and group
 * additions go through the WinNT ADSI provider rooted at this computer. SID lookup and membership
 * checks use an AccountManagement machine context, and profile removal calls DeleteProfile in
 * userenv.dll. Each method builds its own root entry or context, so calls share no state and need
 * no order.
 */
using garretec.log;
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace garretec.system.directory_services
{
	internal static class MachineDirectoryServices
	{
		[DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool DeleteProfile(string sidString, string profilePath, string computerName);
		
		[DllImport(@"kernel32.dll", EntryPoint = @"GetLastError")]
		private static extern int GetLastError();

		public static string GetSid(string username)
		{
			var context = new PrincipalContext(ContextType.Machine);
			var userPrincipal = UserPrincipal.FindByIdentity(context, username) as Principal;
			
			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find username '{username}'");
			}

			return userPrincipal.Sid.ToString();
		}
		
		public static void CreateUser(
			string username, 
			string password, 
			string group = null, 
			string description = null
		)
		{
			var root = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");

			var user = root.Children.Add(username, "user");
			// The password is set through the ADSI SetPassword method before CommitChanges stores
			// the entry, and the description is written with Put.
			user.Invoke("SetPassword", new object[] { password });
			
			if (!string.IsNullOrEmpty(description))
			{
				user.Invoke("Put", new object[] { "Description", description });
			}
			
			user.CommitChanges();

			if (string.IsNullOrEmpty(group))
			{
				return;
			}
			
			DirectoryEntry grp = null;
			try
			{
				grp = root.Children.Find(group, "group");
			}
			catch (DirectoryServicesCOMException)
			{
				// thrown if group can not be found - silently absorb this
			}

			// Membership is added by the user's ADsPath after the user is committed. An empty
			// group name ends the call before any lookup.
			grp?.Invoke("Add", new object[] { user.Path });
		}

		public static void DeleteUser(string username)
		{
			var root = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");

			DirectoryEntry user;
			try
			{
				user = root.Children.Find(username, "user");
			}
			catch
			{
				// Any exception from the lookup becomes an ArgumentException that carries no inner
				// exception.
				throw new ArgumentException($"could not find username '{username}'");
			}
			
			// Removal goes through the parent container, whose CommitChanges persists it.
			user.Parent.Children.Remove(user);
			user.Parent.CommitChanges();
		}
		
		public static bool UserExists(string username)
		{
			var root = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");

			try
			{
				// A COMException from Find, which DirectoryServicesCOMException derives from,
				// means the user does not exist. Other exception types propagate.
				root.Children.Find(username, "user");
				return true;
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				// thrown if element can not be found
				return false;
			}
		}
		
		public static void AddToGroup(string username, string group)
		{
			var root = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");

			DirectoryEntry user;
			try
			{
				user = root.Children.Find(username, "user");
			}
			catch (Exception e)
			{
				throw new ArgumentException($"could not find username '{username}'", e);
			}

			DirectoryEntry grp;
			try
			{
				grp = root.Children.Find(group, "group");
			}
			catch (Exception e)
			{
				throw new ArgumentException($"could not find group '{group}'", e);
			}

			grp.Invoke("Add", new object[] { user.Path });
		}
		
		public static bool IsUserInGroup(string username, string group)
		{
			Log.MethodParams(username, group);
			
			// Unlike the other local operations, membership is checked through AccountManagement,
			// with a debug log line after each lookup.
			var context = new PrincipalContext(ContextType.Machine);
			Log.Debug("   PrincipalContext(ContextType.Machine) created");
			var userPrincipal = UserPrincipal.FindByIdentity(context, username);
			Log.Debug("   UserPrincipal created");
			var groupPrincipal = GroupPrincipal.FindByIdentity(context, group);
			Log.Debug("   GroupPrincipal created");

			if (userPrincipal == null)
			{
				throw new ArgumentException($"could not find username '{username}'");
			}
			if (groupPrincipal == null)
			{
				throw new ArgumentException($"could not find group '{group}'");
			}

			return userPrincipal.IsMemberOf(groupPrincipal);
		}

		public static void DeleteUserProfile(string sid)
		{
			// A null profile path and computer name let DeleteProfile find the profile for the SID
			// on the local computer.
			if (!DeleteProfile(sid, null, null))
			{
				// The error is the one the runtime saved right after the failed call; the runtime
				// itself may change the thread's last-error value before a later read.
				throw new Exception($"could not delete profile for sid '{sid}'. " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
			}
		}
	}
}
