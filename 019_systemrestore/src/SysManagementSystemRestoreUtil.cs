/*
 * Provides the same System Restore operations as MsManagementInfraSystemRestoreUtil through
 * System.Management (WMI) rather than CIM sessions. ListRestorePoints runs a WQL query against
 * root\DEFAULT and builds RestorePoint objects, parsing the CIM datetime the same way. The other
 * public methods collect named arguments and pass them to InvokeMethod, which connects a new scope
 * with impersonation and privileges enabled, fills the method's in-parameter object, invokes the
 * class method and checks its ReturnValue. FixVolumeLetter turns the caller's drive text into the
 * "x:\\" form that Enable and Disable send, and the other backend calls it too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Management;
#pragma warning disable CA1416

namespace system_restore {
	internal static class SysManagementSystemRestoreUtil {
		/// <summary>
		/// Points at the root\Default namespace on the local machine ("."); ClassPath names the
		/// SystemRestore class within it.
		/// </summary>
		private const string ScopePath = "\\\\.\\root\\Default:SystemRestore";
		private const string ClassPath = "DEFAULT:SystemRestore";

		public static List<RestorePoint> ListRestorePoints() {
			var rv = new List<RestorePoint>();
			var searcher = new ManagementObjectSearcher(@"root\DEFAULT", "SELECT * FROM SystemRestore");
			foreach (var o in searcher.Get()) {
				// The format is the same CIM datetime handled in the other backend: the last three
				// characters are offset minutes, converted to hours and minutes for "zzz".
				var creationTimeString = o["CreationTime"]?.ToString(); // 20250924110000.000000+(-)(420) ===
				// 20250924110000.000000+(-)420
				// 20250924110000.000000+(-)07:00
				var tzMinutes = Math.Abs(int.Parse(creationTimeString?[22..25] ?? "0"));
				var fixedTimeZoneString = (tzMinutes / 60).ToString("D2") + ":" + (tzMinutes % 60).ToString("D2");

				var cultureInfo = CultureInfo.InvariantCulture;
				var creationTime = DateTime.ParseExact(creationTimeString?[..22] + fixedTimeZoneString, "yyyyMMddHHmmss.ffffffzzz", cultureInfo);
				rv.Add(new RestorePoint {
					Description = (string)o["Description"],
					RestoreType = Enum.Parse<RestoreType>(o["RestorePointType"]?.ToString() ?? ""),
					SequenceNumber = Convert.ToInt32(o["SequenceNumber"]),
					EventType = Enum.Parse<EventType>(o["EventType"]?.ToString() ?? ""),
					CreationTime = creationTime,
				});
			}
			return rv;
		}

		public static void CreateRestorePoint(string description, EventType eventType, RestoreType restoreType) {
			var parameters = new List<KeyValuePair<string, object?>> {
				new("Description", description),
				new("EventType", eventType),
				new("RestorePointType", restoreType),
			};

			InvokeMethod(ScopePath, ClassPath, "CreateRestorePoint", parameters, true);
		}
		public static void Restore(int sequenceNumber) {
			var parameters = new List<KeyValuePair<string, object?>> {
				new("SequenceNumber", sequenceNumber),
			};

			InvokeMethod(ScopePath, ClassPath, "Restore", parameters, true);
		}

		public static void Enable(string volumeLetter, bool waitTilEnabled) {
			var vl = FixVolumeLetter(volumeLetter);
			var parameters = new List<KeyValuePair<string, object?>> {
				new("Drive", vl),
				new("WaitTillEnabled", waitTilEnabled),
			};

			InvokeMethod(ScopePath, ClassPath, "Enable", parameters, true);
		}
		public static void Disable(string volumeLetter) {
			var vl = FixVolumeLetter(volumeLetter);
			var parameters = new List<KeyValuePair<string, object?>> {
				new("Drive", vl),
			};

			InvokeMethod(ScopePath, ClassPath, "Disable", parameters, true);
		}

		public static int GetLastRestoreStatus() {
			var parameters = new List<KeyValuePair<string, object?>> {
			};

			return InvokeMethod(ScopePath, ClassPath, "GetLastRestoreStatus", parameters, false);
		}

		/// <summary>
		/// An empty string passes unchanged, any single character gains ":\\" ("D" becomes "D:\\"),
		/// and any three-character value ending in ":\\" passes as is. Everything else throws,
		/// including "D:" and null, because the property patterns do not match null.
		/// </summary>
		internal static string FixVolumeLetter(string volumeLetter) {
			return volumeLetter switch {
				"" => volumeLetter,
				{ Length: 1 } => volumeLetter + ":\\",
				{ Length: 3 } when volumeLetter.EndsWith(":\\") => volumeLetter,
				_ => throw new Exception($"expected {nameof(volumeLetter)} in the form of a single character, an empty string or 'x:\\', got '{volumeLetter}'"),
			};
		}

		private static int InvokeMethod(string scopePath, string classPath, string methodName, List<KeyValuePair<string, object?>> parameters, bool throwException) {
			var managementScope = new System.Management.ManagementScope {
				Path = new ManagementPath(scopePath),
			};
			managementScope.Options = new ConnectionOptions {
				Impersonation = System.Management.ImpersonationLevel.Impersonate,
				Authentication = System.Management.AuthenticationLevel.Default,
				EnablePrivileges = true,
			};
			// Connect is called explicitly so that connection errors appear before the class and
			// its parameters are fetched.
			managementScope.Connect();

			var managementClass = new ManagementClass(managementScope, new ManagementPath(classPath), new ObjectGetOptions());
			// GetMethodParameters returns the method's in-parameter object, and each argument is
			// assigned by name, so names must match the declared parameters.
			var @params = managementClass.GetMethodParameters(methodName);
			foreach (var parameter in parameters) {
				var name = parameter.Key;
				var paramValue = parameter.Value;
				@params[name] = paramValue;
			}

			// The method is invoked on the class itself, not on an instance; a null result counts
			// as failure before ReturnValue is read.
			var outParams = managementClass.InvokeMethod(methodName, @params, null);
			if (outParams == null) {
				throw new Exception(methodName + " failed, outParams was null");
			}
			var rv = Convert.ToInt32(outParams["ReturnValue"]);
			// When throwException is false, as GetLastRestoreStatus passes, the raw code is
			// returned; otherwise a nonzero code becomes an exception carrying its Win32Exception
			// text.
			if (throwException && rv != 0) {
				throw new Exception($"{methodName} failed, errorCode was: '{rv}', message was: {new Win32Exception(rv).Message}.");
			}

			return rv;
		}
	}
}
