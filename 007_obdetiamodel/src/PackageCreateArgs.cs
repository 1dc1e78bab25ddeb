/*
 * Carries the options for creating a package as a property bag with no logic of its own. Nullable
 * properties mean "not given", and most of them are paired with a Default constant to fall back
 * on. Credential strings carry both [Crypted] and [PrintMask], while argument strings carry only
 * [PrintMask]. Installers come in ten numbered slots. Only the first slot has credentials, a
 * timeout and defaults. Every property is virtual, so a subclass can override any of them.
 */
using garretec.log;
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace obdetia_model;

public class PackageCreateArgs
{
    /// <summary>
    /// Nothing in this class checks the mandatory or optional markings. Callers must enforce them.
    /// </summary>
    public virtual string LogPath { get; set; }                                         // mandatory
    public virtual LogLevel? LogLevel { get; set; }                                     // optional

    public virtual string Name { get; set; }                                            // optional

    /// <summary>
    /// Fallback when Type is null. Keeping Type nullable lets a caller tell an omitted value from
    /// an explicit Vhd.
    /// </summary>
    public const  PackageType DefaultPackageType = PackageType.Vhd;
    public virtual PackageType? Type { get; set; }                                      // optional

    public virtual string Path { get; set; }                                            // optional
    /// <summary>
    /// This username and the password below are the credentials that go with Path.
    /// </summary>
    [Crypted]
    [PrintMask] public virtual string PathUsername { get; set; }                        // optional
    [Crypted]
    [PrintMask] public virtual string PathPassword { get; set; }                        // optional
    /// <summary>
    /// Plain text with no masking attributes, unlike the credential fields.
    /// </summary>
    public virtual string InitiatingUsername { get; set; }                              // optional

    /// <summary>
    /// Fallback size in gigabytes when SizeGb is null.
    /// </summary>
    public const  int DefaultSizeGb = 20;
    public virtual int? SizeGb { get; set; }                                            // optional

    public const  bool DefaultFixed = false;
    public virtual bool? Fixed { get; set; }                                            // optional

    public const  bool DefaultTest = false;
    public virtual bool? Test { get; set; }                                             // optional

    /// <summary>
    /// PuUsername and PuPassword below are the credentials for this address.
    /// </summary>
    public virtual string PuAddress { get; set; }                                       // optional
    [Crypted]
    [PrintMask] public virtual string PuUsername { get; set; }                          // optional
    [Crypted]
    [PrintMask] public virtual string PuPassword { get; set; }                          // optional

    /// <summary>
    /// First of ten installer slots. Slots 2 to 10 hold only a name, arguments and an expected exit
    /// code, with no credentials, timeout or folder of their own.
    /// </summary>
    public virtual string Installer { get; set; }                                       // mandatory unless FlexSetup/FlexPad
    [Crypted]
    [PrintMask] public virtual string InstallerUsername { get; set; }                   // optional
    [Crypted]
    [PrintMask] public virtual string InstallerPassword { get; set; }                   // optional
    [PrintMask] public virtual string InstallerArgs { get; set; }                       // optional
    /// <summary>
    /// Exit code treated as the expected one when InstallerExitCode is null.
    /// </summary>
    public const   int DefaultInstallerExitCode = 0;
    public virtual int? InstallerExitCode { get; set; }                                 // optional
	/// <summary>
	/// Unlike the other defaults, this is static readonly rather than const, so it cannot be used
	/// where a compile-time constant is required. 3600000 ms is 60 minutes.
	/// </summary>
	public static readonly int DefaultInstallerTimeoutMs = 3600000;
    public virtual int? InstallerTimeoutMs { get; set; }                                // default to 3600000 when not specified
    public const   bool DefaultNoHCCapture = false;
    public virtual bool? NoHCCapture { get; set; }                                      // optional
    public const   bool DefaultNoSystemRestore = false;
    public virtual bool? NoSystemRestore { get; set; }                                  // optional
    public virtual string AltRestoreCmd { get; set; }                                   // optional
    [PrintMask] public virtual string AltRestoreCmdArgs { get; set; }                   // optional
    /// <summary>
    /// Fallback wait, in milliseconds, when WaitAfterInstallerExitsMs is null. Zero means no wait.
    /// </summary>
    public const   int DefaultWaitAfterInstallerExitsMs = 0;
    public virtual int? WaitAfterInstallerExitsMs { get; set; }                         // optional
    public const   bool DefaultDontCopyInstallerLocal = false;
    public virtual bool? DontCopyInstallerLocal { get; set; }                           // optional
    /// <summary>
    /// Pairs with InstallerFolder below. Both default to off or null, like DontCopyInstallerLocal.
    /// </summary>
    public const   bool DefaultCopyInstallerFolderLocal = false;
    public virtual bool? CopyInstallerFolderLocal { get; set; }                         // optional
    public virtual string InstallerFolder { get; set; }                                 // optional

    public virtual string Installer2 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs2 { get; set; }                      // optional
    /// <summary>
    /// Slots 2 to 10 have no Default constants of their own, so a null exit code here has no
    /// fallback in this class.
    /// </summary>
    public virtual int? InstallerExitCode2 { get; set; }                                // optional

    public virtual string Installer3 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs3 { get; set; }                      // optional
    public virtual int? InstallerExitCode3 { get; set; }                                // optional

    public virtual string Installer4 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs4 { get; set; }                      // optional
    public virtual int? InstallerExitCode4 { get; set; }                                // optional

    public virtual string Installer5 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs5 { get; set; }                      // optional
    public virtual int? InstallerExitCode5 { get; set; }                                // optional

    public virtual string Installer6 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs6 { get; set; }                      // optional
    public virtual int? InstallerExitCode6 { get; set; }                                // optional

    public virtual string Installer7 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs7 { get; set; }                      // optional
    public virtual int? InstallerExitCode7 { get; set; }                                // optional

    public virtual string Installer8 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs8 { get; set; }                      // optional
    public virtual int? InstallerExitCode8 { get; set; }                                // optional

    public virtual string Installer9 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs9 { get; set; }                      // optional
    public virtual int? InstallerExitCode9 { get; set; }                                // optional

    public virtual string Installer10 { get; set; }                                      // optional
    [PrintMask] public virtual string InstallerArgs10 { get; set; }                      // optional
    public virtual int? InstallerExitCode10 { get; set; }                                // optional

    /// <summary>
    /// These four script strings have no defaults, and null means not given.
    /// </summary>
    public virtual string PreActivationScript { get; set; }                             // optional
    public virtual string PostActivationScript { get; set; }                            // optional
    public virtual string PreDeactivationScript { get; set; }                           // optional
    public virtual string PostDeactivationScript { get; set; }                          // optional

    public const   bool DefaultNoCallToHome = false;
    public virtual bool? NoCallToHome { get; set; }                                     // optional
    public virtual string PackageVersion { get; set; }                                  // optional

    /// <summary>
    /// Three separate flags with a default of false each. Setting one does not set the others here.
    /// </summary>
    public const   bool DefaultDontCreateFlexAppOne = false;
    public virtual bool? DontCreateFlexAppOne { get; set; }                             // optional
    public const   bool DefaultDontCreateFlexAppOneV1 = false;
    public virtual bool? DontCreateFlexAppOneV1 { get; set; }                           // optional
    public const   bool DefaultDontCreateFlexAppOneV2 = false;
    public virtual bool? DontCreateFlexAppOneV2 { get; set; }                           // optional
    /// <summary>
    /// Masked like the installer arguments.
    /// </summary>
    [PrintMask] public virtual string FlexAppOneCliOverride { get; set; }               // optional

    /// <summary>
    /// NGenForce below has its own default and is independent of RunNGen in this class.
    /// </summary>
    public const   bool DefaultRunNGen = false;
    public virtual bool? RunNGen { get; set; }                                          // optional
    public const   bool DefaultNGenForce = false;
    public virtual bool? NGenForce { get; set; }                                        // optional

    public const   bool DefaultDontCaptureUserProfileData = false;
    public virtual bool? DontCaptureUserProfileData { get; set; }                       // optional
    public const   bool DefaultDontCaptureUserRegistry = false;
    public virtual bool? DontCaptureUserRegistry { get; set; }                          // optional

    /// <summary>
    /// Default false, as with the narrower DontCaptureUserProfileData and DontCaptureUserRegistry
    /// flags above.
    /// </summary>
    public const   bool DefaultDontCapture = false;
    public virtual bool? DontCapture { get; set; }                                      // optional

    // Db only
    public virtual string PackagesXml { get; set; }                                     // optional
    
    // Pu only
    public virtual string PuConfiguration { get; set; }                                 // optional
    /// <summary>
    /// PuFilter and PuDescription have no defaults and stay null unless set.
    /// </summary>
    public virtual string PuFilter { get; set; }                                        // optional
    public virtual string PuDescription { get; set; }                                   // optional

    /// <summary>
    /// No default. It stays null unless given.
    /// </summary>
    public virtual string CustomStorageUrl { get; set; }                                // optional
    /// <summary>
    /// Fallback concurrency when AzureMaximumConcurrency is null.
    /// </summary>
    public const   int DefaultAzureMaximumConcurrency = 64;
    public virtual int? AzureMaximumConcurrency { get; set; }                           // optional
    /// <summary>
    /// Initial and maximum transfer sizes both fall back to 1 MB.
    /// </summary>
    public const   int DefaultAzureInitialTransferSizeMb = 1;
    public virtual int? AzureInitialTransferSizeMb { get; set; }                        // optional
    public const   int DefaultAzureMaximumTransferSizeMb = 1;
    public virtual int? AzureMaximumTransferSizeMb { get; set; }                        // optional
}
