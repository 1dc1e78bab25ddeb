/*
 * Repeats the local account operations using AccountManagement only. Each method opens a machine
 * PrincipalContext, finds principals by identity, and then saves changes, reports existence or
 * throws ArgumentException for a missing user or group. Nothing is shared between calls.
 */
using System;
using System.DirectoryServices.AccountManagement;

namespace garretec.system.directory_services
{
	/// Alternative implementations of the local machine account operations based on the AccountManagement class
	/// library
	internal static class MachineDirectoryServicesAlt
	{
		public static void CreateUser(string username, string password, string group = null)
		{
			var context = new PrincipalContext(ContextType.Machine);
			var user = UserPrincipal.FindByIdentity(context, username);
			var grp = string.IsNullOrEmpty(group) ? null : GroupPrincipal.FindByIdentity(context, group);

			// An existing account returns without changes. A group that is not found leaves grp
			// null, and the new user is then saved without membership.
			if (user != null) return;
			
			// Every account created here gets the same fixed description, and the last argument
			// enables the account.
			user = new UserPrincipal(context, username, password, true)
			{
				Description = "Test User from .NET"
			};
			user.Save();
			grp?.Members.Add(user);
			grp?.Save();
		}
		
		public static void DeleteUser(string username)
		{
			var context = new PrincipalContext(ContextType.Machine);
			var user = UserPrincipal.FindByIdentity(context, username) as Principal;

			if (user == null)
			{
				throw new ArgumentException($"could not find username '{username}'");
			}
			
			user.Delete();
		}
		
		public static bool UserExists(string username)
		{
			var context = new PrincipalContext(ContextType.Machine);
			return UserPrincipal.FindByIdentity(context, username) != null;
		}
		
		public static void AddToGroup(string username, string group)
		{
			var context = new PrincipalContext(ContextType.Machine);
			var user = UserPrincipal.FindByIdentity(context, username);
			var grp = GroupPrincipal.FindByIdentity(context, group);

			// Both lookups run before the checks, and the user is checked first, so it is the one
			// named when both are missing.
			if (user == null)
			{
				throw new ArgumentException($"could not find username '{username}'");
			}
			if (grp == null)
			{
				throw new ArgumentException($"could not find group '{group}'");
			}

			grp.Members.Add(user);
			grp.Save();
		}
		
		public static bool IsUserInGroup(string username, string group)
		{
			var context = new PrincipalContext(ContextType.Machine);
			var user = UserPrincipal.FindByIdentity(context, username);
			var grp = GroupPrincipal.FindByIdentity(context, group);

			if (user == null)
			{
				throw new ArgumentException($"could not find username '{username}'");
			}
			if (grp == null)
			{
				throw new ArgumentException($"could not find group '{group}'");
			}

			return user.IsMemberOf(grp);
		}
	}
}
