using System.Reflection;
using System.Runtime.InteropServices;
[assembly: AssemblyVersion("6.9.9811.0")]
[assembly: AssemblyTitle("PelteTia")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyProduct("PelteTia")]
[assembly: AssemblyCopyright("Copyright © Example Software 2019")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: Guid("aee38d02-d544-4365-874f-75d7b8384f70")]
[assembly: AssemblyFileVersion("2009.151.1.0")]
