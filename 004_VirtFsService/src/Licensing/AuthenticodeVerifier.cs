/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust from wintrust.dll with no UI.
 * VerifyAuthenticodeSignature marshals a WINTRUST_FILE_INFO into an unmanaged block and points
 * WINTRUST_DATA.pFile at it. It then calls the API, frees the block and returns the raw result as
 * a WinVerifyTrustResult.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;
namespace VirtFsService.Licensing
{
    public class AuthenticodeVerifier
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// This struct has no StructLayout attribute, but C# structs default to sequential layout,
        /// so the fields keep the order in which they are declared.
        /// </summary>
        public struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        private static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [DllImport("wintrust.dll",
            ExactSpelling = true,
            SetLastError = false,
            CharSet = CharSet.Unicode)]
        public static extern WinVerifyTrustResult WinVerifyTrust(
            IntPtr hwnd,
            ref Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Returns whatever code WinVerifyTrust gives. Codes not listed in the enum come back as
        /// unnamed numeric values.
        /// </summary>
        public static WinVerifyTrustResult VerifyAuthenticodeSignature(string filePath)
        {
            var guidAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), 
                pcwszFilePath = filePath
            };

            var wintrust_data = new WINTRUST_DATA()
            {
                cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                dwUIChoice = 0x2,    // WTD_UI_NONE
                dwStateAction = 1,   // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x40,
                dwUnionChoice = 1    // WTD_CHOICE_FILE
            };

            // fDeleteOld is false because the block is freshly allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(fileInfo, wintrust_data.pFile, false);

            var result = WinVerifyTrust(IntPtr.Zero, ref guidAction, ref wintrust_data);
            Marshal.FreeHGlobal(wintrust_data.pFile);
            return result;
        }

        /// <summary>
        /// The enum is backed by uint so that the high-bit error codes fit. SubjectCertExpired and
        /// CertExpired share a value, as do SubjectCertificateRevoked and CertRevoked, so such a
        /// result may print as either name.
        /// </summary>
        public enum WinVerifyTrustResult : uint
        {
            Success = 0x00000000,
            ProviderUnknown = 0x800B0001,
            ActionUnknown = 0x800B0002,
            SubjectFormUnknown = 0x800B0003,
            SubjectNotTrusted = 0x800B0004,
            FileNotSigned = 0x800B0100,
            SubjectExplicitlyDistrusted = 0x800B0111,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800B0101,
            SubjectCertificateRevoked = 0x800B010C,
            UntrustedRoot = 0x800B0109,
            CertChainTooLong = 0x800B0116,
            CertRevoked = 0x800B010C,
            CertExpired = 0x800B0101,
            CertValidityPeriodNested = 0x800B0102,
            InvalidSignature = 0x80096005,
            FileNotFound = 0x80070002,
            NoOutstandingReferences = 0x80092012,
            TrustFailure = 0x800B010B,
        }
    }
}
