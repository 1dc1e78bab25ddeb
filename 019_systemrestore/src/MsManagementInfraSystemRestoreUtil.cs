/*
 * Reads and drives Windows System Restore through the SystemRestore class in root\default, using
 * Microsoft.Management.Infrastructure CIM sessions over DCOM with impersonation on the local
 * machine. ListRestorePoints queries every instance and turns each into a RestorePoint, rebuilding
 * the CIM datetime text so DateTime can parse it. The other public methods pack their arguments as
 * name/value pairs and hand them to InvokeMethod, which looks up the declared parameter types,
 * calls the method and turns a nonzero return code into an exception unless told not to. Enable
 * and Disable borrow drive-letter normalization from SysManagementSystemRestoreUtil.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace system_restore {
	internal static class MsManagementInfraSystemRestoreUtil {
		private const string ComputerName = "localhost";
		private const string NamespaceName = "root\\default";
		private const string ClassName = "SystemRestore";

		public static List<RestorePoint> ListRestorePoints() {
			var rv = new List<RestorePoint>();
			var options = new DComSessionOptions { Impersonation = ImpersonationType.Impersonate };

			foreach (var o in CimSession.Create(ComputerName, options).QueryInstances(NamespaceName, "WQL", "SELECT * FROM SystemRestore")) {
				// The text has fourteen date-time digits, a dot, six fraction digits, a sign at
				// index 21 and three offset-minute digits at indexes 22 to 24.
				var creationTimeString = o.CimInstanceProperties["CreationTime"].Value.ToString();
				// 20250924110000.000000+(-)(420) === 20250924110000.000000+(-)420 === 20250924110000.000000+(-)07:00
				var tzMinutes = Math.Abs(int.Parse(creationTimeString?[22..25] ?? "0"));
				// The offset in minutes is split into hours and minutes: 330
				// becomes "05:30".
				var fixedTimeZoneString = (tzMinutes / 60).ToString("D2") + ":" + (tzMinutes % 60).ToString("D2");

				var cultureInfo = CultureInfo.InvariantCulture;
				// Slicing up to index 22 keeps the sign, so "20250924110000.000000-420" becomes
				// "20250924110000.000000-07:00"; ParseExact applies that offset and, with no
				// styles given, returns the time as local time.
				var creationTime = DateTime.ParseExact(creationTimeString?[..22] + fixedTimeZoneString, "yyyyMMddHHmmss.ffffffzzz", cultureInfo);
				// Enum.Parse accepts numeric text, so "12" yields ModifySettings, while a null
				// property becomes "" and makes Enum.Parse throw, which ends the whole listing.
				rv.Add(new RestorePoint {
					Description = (string)o.CimInstanceProperties["Description"].Value,
					RestoreType = Enum.Parse<RestoreType>(o.CimInstanceProperties["RestorePointType"].Value?.ToString() ?? ""),
					SequenceNumber = Convert.ToInt32(o.CimInstanceProperties["SequenceNumber"].Value),
					EventType = Enum.Parse<EventType>(o.CimInstanceProperties["EventType"].Value?.ToString() ?? ""),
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

			InvokeMethod(ComputerName, NamespaceName, ClassName, "CreateRestorePoint", parameters, true);
		}
		public static void Restore(int sequenceNumber) {
			var parameters = new List<KeyValuePair<string, object?>> {
				new("SequenceNumber", sequenceNumber),
			};

			InvokeMethod(ComputerName, NamespaceName, ClassName, "Restore", parameters, true);
		}

		public static void Enable(string volumeLetter, bool waitTilEnabled) {
			// "C" becomes "C:\\" and other shapes throw before the provider is called.
			var vl = SysManagementSystemRestoreUtil.FixVolumeLetter(volumeLetter);
			var parameters = new List<KeyValuePair<string, object?>> {
				new("Drive", vl),
				new("WaitTillEnabled", waitTilEnabled),
			};

			InvokeMethod(ComputerName, NamespaceName, ClassName, "Enable", parameters, true);
		}
		public static void Disable(string volumeLetter) {
			var vl = SysManagementSystemRestoreUtil.FixVolumeLetter(volumeLetter);
			var parameters = new List<KeyValuePair<string, object?>> {
				new("Drive", vl),
			};

			InvokeMethod(ComputerName, NamespaceName, ClassName, "Disable", parameters, true);
		}

		public static int GetLastRestoreStatus() {
			var parameters = new List<KeyValuePair<string, object?>> {
			};

			// Passing false returns the raw ReturnValue, nonzero included, instead of raising it
			// as an exception.
			return InvokeMethod(ComputerName, NamespaceName, ClassName, "GetLastRestoreStatus", parameters, false);
		}

		/// <summary>
		/// Opens a new session for each call and matches each argument by name against the method
		/// declaration from GetClass, using the declared name and CimType to build the parameter,
		/// so argument names must match the declared parameter names.
		/// </summary>
		private static int InvokeMethod(string computerName, string namespaceName, string className, string methodName, List<KeyValuePair<string, object?>> parameters, bool throwException) {
			var options = new DComSessionOptions { Impersonation = ImpersonationType.Impersonate };

			var session = CimSession.Create(computerName, options);

			var parametersDeclaration = session.GetClass(namespaceName, className).CimClassMethods[methodName].Parameters;
			var @params = new CimMethodParametersCollection();
			foreach (var parameter in parameters) {
				var parameterName = parameter.Key;
				var paramValue = parameter.Value;
				var paramType = parametersDeclaration[parameterName];
				@params.Add(CimMethodParameter.Create(paramType.Name, paramValue, paramType.CimType, CimFlags.None));
			}

			var outParams = session.InvokeMethod(namespaceName, className, methodName, @params);
			var rv = Convert.ToInt32(outParams.ReturnValue.Value);
			if (throwException && rv != 0) {
				// Win32Exception turns the numeric code into the system's message text for that
				// error.
				throw new Exception($"{methodName} failed, returnValue was: '{rv}', message was: {new Win32Exception(rv).Message}.");
			}

			return rv;
		}
	}
}
