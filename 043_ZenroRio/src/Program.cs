/*
 * Runs a helper process that keeps a set of disk shadows and serves requests for them over a gRPC
 * host and a line protocol on standard input. The host is given the same manager instances that
 * the stdin loop uses, so both work on one set of shadows. Main configures logging, writes a
 * header and starts the host. It then reads one command per line and answers with one line on
 * standard output. The commands are quit, blocksize, delete:, size: and cachekey:; any other line
 * is a JSON DiskShadowSpec that creates a shadow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using log4net;
using Newtonsoft.Json;
using ProfileUnity.Public.Utility;
using ZenroRio.DiskShadow;
using log4net.Config;

namespace ZenroRio {
    class Program {
        private static readonly IFileCacheManager CacheManager = new FileCacheManager();
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly IDiskShadowManager ShadowManager = new DiskShadowManager();

        /// <summary>
        /// Writes a block of identifying lines to the log: the time in invariant culture, user,
        /// domain and machine, then admin state, OS, informational version and configured block
        /// size.
        /// </summary>
        protected static void LogHeader() {
            Logger.InfoFormat("********************************************************************");
            Logger.InfoFormat("********************************************************************");
            Logger.InfoFormat("Log Header");

            Logger.InfoFormat("{0} {1}", "Date:".PadRight(10, ' '), DateTime.Now.ToString(CultureInfo.InvariantCulture));
            Logger.InfoFormat("{0} {1}", "User:".PadRight(10, ' '), Environment.UserName);
            Logger.InfoFormat("{0} {1}", "Domain:".PadRight(10, ' '), Environment.UserDomainName);
            Logger.InfoFormat("{0} {1}", "Machine:".PadRight(10, ' '), Environment.MachineName);
            var identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
            // Without an identity on Windows, the admin, OS, version and block size lines are skipped.
            if (identity == null && OperatingSystem.IsWindows()) {
                return;
            }

            // On Windows the admin check is membership in the built-in Administrators role for the
            // current identity; elsewhere it falls back to Environment.IsPrivilegedProcess.
            var isAdmin = identity != null ? new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) : Environment.IsPrivilegedProcess;
            Logger.InfoFormat("{0} {1}", "UAC+Admin:".PadRight(10, ' '), isAdmin);
            var osDescription = string.Format("OS: {0} - Version: {1}", OsInfo.Name, OsInfo.Version);
            Logger.InfoFormat("{0} {1}", "Os:".PadRight(10, ' '), osDescription);
            // First() requires an AssemblyInformationalVersionAttribute on the executing assembly
            // and throws if none is present.
            var assemblyVersion = Assembly.GetExecutingAssembly().GetCustomAttributes(true).OfType<AssemblyInformationalVersionAttribute>().First().InformationalVersion;
            Logger.InfoFormat("{0} {1}", "Version:".PadRight(10, ' '), assemblyVersion);
            Logger.InfoFormat("{0} {1}", "BlockSize:".PadRight(10, ' '), Properties.Settings.Default.DiskShadowBlockSizeBytes);
        }
        private static void Main(string[] args) {
            // Logging is configured first so that the header and everything after it reach the
            // configured appenders.
            XmlConfigurator.Configure();
            LogHeader();
            // VirtFsService speaks gRPC to this process on the pipe named after its process id.
            Grpc.SentinelHost.Start(ShadowManager, CacheManager);

            // Standard input is reopened with a 16384-byte buffer so that a long single-line JSON
            // spec can be read with one ReadLine.
            Console.SetIn(new StreamReader(Console.OpenStandardInput(16384)));
            string line;
            // ReadLine returns null at end of input; that and a blank line both end the loop.
            while (!string.IsNullOrEmpty(line = Console.In.ReadLine())) {
                // Commands are matched case-insensitively. Quit deletes every listed shadow by its
                // local path before exiting with code 0.
                if (line.ToLower().Equals("quit")) {
                    Logger.Info("Sentinel shutting down.");
                    foreach (var shadow in ShadowManager.List()) {
                        ShadowManager.Delete(shadow.LocalPath);
                    }

                    Environment.Exit(0);
                }

                if (line.ToLower().StartsWith("blocksize")) {
                    Logger.Debug($"Got blocksize request");
                    // Replies with the configured block size in bytes as a bare number.
                    Console.WriteLine(Properties.Settings.Default.DiskShadowBlockSizeBytes);
                    continue;
                }


                if (line.ToLower().StartsWith("delete:")) {
                    Logger.Debug($"Got delete shadow request: {line}");
                    // The path is lowercased and every occurrence of the command text is removed,
                    // so "DELETE:C:\Shadow\A.vhd" becomes "c:\shadow\a.vhd". The reply is "True"
                    // or "False", from the manager's Delete.
                    var path = line.ToLower().Replace("delete:", "");

                    if (ShadowManager.Delete(path)) {
                        Logger.Debug($"Successfully deleted / disposed shadow for path: {path}");
                        Console.WriteLine(true);
                        continue;
                    }

                    Logger.Debug($"Didn't delete shadow. Please ensure that: {path} shadow exists.");
                    Console.WriteLine(false);
                    continue;
                }

                if (line.ToLower().StartsWith("size:")) {
                    Logger.Debug($"Got size request: {line}");
                    var path = line.ToLower().Replace("size:", "");
                    var found = false;
                    // Linear search over the current shadows by local path, ignoring case; the
                    // first match answers with its remote size. When nothing matches, only a
                    // warning is logged and no reply line is written.
                    foreach (var shadow in ShadowManager.List()) {
                        if (!shadow.LocalPath.Equals(path, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        found = true;
                        Console.WriteLine(shadow.RemoteSize);
                        break;
                    }

                    if (!found) {
                        Logger.Warn($"Did not find localpath specified in: {line}. Could not gather remote size.");
                    }

                    continue;
                }

                if (line.ToLower().StartsWith("cachekey:")) {
                    Logger.Debug($"Got cache key request: {line}");
                    var path = line.ToLower().Replace("cachekey:", "");
                    var found = false;
                    // Same lookup as the size command, answering with the shadow's hash key
                    // instead.
                    foreach (var shadow in ShadowManager.List()) {
                        if (!shadow.LocalPath.Equals(path, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        found = true;
                        Console.WriteLine(shadow.HashKey);
                        break;
                    }

                    if (!found) {
                        Logger.Warn($"Did not find localpath specified in: {line}. Could not get cache key.");
                    }

                    continue;
                }


                try {
                    // Any other line is taken as a serialized DiskShadowSpec; parse errors and any
                    // exception from building the shadow fall to the catch below.
                    var spec = JsonConvert.DeserializeObject<DiskShadowSpec>(line);
                    // A remote path is required unless the kind is composite; without one the
                    // process exits with code 160 instead of replying.
                    if (string.IsNullOrEmpty(spec.RemotePath) && !spec.Kind.Equals("composite", StringComparison.OrdinalIgnoreCase)) {
                        Logger.Error("Please provide a valid serialized DiskShadowSpec object.");
                        Environment.Exit(160);
                    }

                    var shadow = DiskShadowFactory.CreateDiskShadow(CacheManager, spec);
                    // If the cache manager reports that the local cache for this shadow is gone,
                    // the first instance is disposed when it is disposable and a fresh one is
                    // built from the same spec. The new instance is not checked again.
                    if (!CacheManager.CheckShadowCache(shadow)) {
                        Logger.Debug("Local cache was cleared for shadow. Respawning it.");
                        var disposable = shadow as IDisposable;
                        disposable?.Dispose();
                        shadow = DiskShadowFactory.CreateDiskShadow(CacheManager, spec);
                        Logger.Debug($"Disk shadow respawned. New size: {shadow.RemoteSize} bytes.");
                    }

                    // The shadow is registered only after the cache check, so lookups and quit see
                    // the final instance; the success reply echoes the spec's remote path.
                    ShadowManager.Add(shadow);
                    Console.WriteLine("Remote path read was: " + spec.RemotePath + ".");
                } catch (Exception e) {
                    // The "error:" prefix lets the caller tell a failure reply from the success
                    // line; the reply is one line, as every other reply.
                    var errMessage = $"error:Unexpected error in creation of disk shadow. Error: {e}";
                    Logger.Error(errMessage);
                    Console.WriteLine(errMessage.ReplaceLineEndings(" "));
                }
            }
        }
    }
}
