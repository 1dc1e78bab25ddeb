using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    public class SessionUtil
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        // Well-known error constants
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        #region Internal Structures

        /// <summary>
        /// Session information structure for WTS session enumeration
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public int SessionID;

            /// <summary>
            /// Marshalled as an ANSI string pointer, matching the ANSI form of WTSEnumerateSessions
            /// that this declaration binds to.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Layout must match the native structure, since TOKEN_USER is read straight from the token
        /// information buffer.
        /// </summary>
        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// This enum specifies the type of account returned by an account name lookup
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer,
            SidTypeLabel
        }

        /// <summary>
        /// This enum specifies the token information class being queried
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin,
        }
        #endregion

        #region Native API Methods

        /// <summary>
        /// Open a handle to the specified Terminal Services server.
        /// </summary>
        /// <param name="pServerName">Null-terminated string that identifies the Terminal Services server.</param>
        /// <returns></returns>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSOpenServer", SetLastError = true)]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        /// <summary>
        /// Close a previously opened handle to specified Terminal Services server.
        /// </summary>
        /// <param name="hServer">Handle to the terminal services server to close</param>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
        private static extern void WTSCloseServer(IntPtr hServer);

        /// <summary>
        /// This function enumerates session information on the specified Remote Desktop Session Host (RD Session
        /// Host) server.
        /// </summary>
        /// <param name="hServer">Handle to the terminal services server to enumerate sessions on</param>
        /// <param name="Reserved">Reserved. This must be zero.</param>
        /// <param name="Version">The version of the enumeration request.
        /// This parameter must be 1.</param>
        /// <param name="ppSessionInfo">A pointer to an array of WTS_SESSION_INFO structures that represent the
        /// sessions on the specified RD Session Host server.</param>
        /// <param name="pCount">A pointer to the number of WTS_SESSION_INFO structures returned in ppSessionInfo.</param>
        /// <returns></returns>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions", SetLastError = true)]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        /// <summary>
        /// This function enables other services to request the user token for a Remote Desktop session
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        /// <summary>
        /// This function frees memory returned by Remote Desktop Services APIs.
        /// </summary>
        /// <param name="pMemory">Pointer to the memory to be freed. </param>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Retrieves a specified type of information about an access token. The calling process must have
        /// appropriate access rights to obtain the information.
        /// </summary>
        /// <param name="TokenHandle">Handle to an access token from which information is retrieved. If TokenInformationClass specifies TokenSource,
        /// the handle must have TOKEN_QUERY_SOURCE access. For all other TokenInformationClass values, the handle must have TOKEN_QUERY access. </param>
        /// <param name="TokenInformationClass"> Specifies a value from the ::TOKEN_INFORMATION_CLASS enumerated type to identify the type of information the
        /// function retrieves.</param>
        /// <param name="TokenInformation">A pointer to a buffer the function fills with the requested information. The structure put into this buffer
        /// depends upon the type of information specified by the TokenInformationClass parameter.</param>
        /// <param name="TokenInformationLength">Specifies the size, in bytes, of the buffer pointed to by the TokenInformation parameter. If TokenInformation
        ///        is NULL, this parameter must be zero.</param>
        /// <param name="ReturnLength">A pointer to a variable that receives the number of bytes needed for the buffer pointed to by the TokenInformation
        ///                            parameter. If this value is larger than the value specified in the TokenInformationLength parameter, the function
        ///                            fails and stores no data in the buffer.</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength,
            out uint ReturnLength);

        /// <summary>
        /// Frees memory allocated by the system for a local data object. 
        /// </summary>
        /// <param name="hMem">Handle to the local memory object. </param>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Converts a security identifier (SID) to a string format suitable for display, storage, or transmission.
        /// </summary>
        /// <param name="pSID"></param>
        /// <param name="ptrSid"></param>
        /// <returns></returns>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

        /// <summary>
        /// Accepts a Windows account name string and locates a security identifier (SID) for that account.
        /// </summary>
        /// <param name="lpSystemName">A pointer to a null-terminated string that specifies the name of the target computer.</param>
        /// <param name="lpAccountName"></param>
        /// <param name="Sid">A pointer to a buffer that receives the SID structure that the function obtains
        /// by calling this function using lpAccountName.</param>
        /// <param name="cbSid">A pointer to a variable that specifies the size, in bytes, of the buffer pointed
        /// to by the Sid parameter.</param>
        /// <param name="ReferencedDomainName">A pointer to a buffer that receives the name of the domain
        /// where the account name was found.</param>
        /// <param name="cchReferencedDomainName">A pointer to a variable that specifies the size, in TCHARs, of
        /// the buffer pointed to by the ReferencedDomainName parameter. </param>
        /// <param name="peUse">A pointer to a variable that receives a SID_NAME_USE value that indicates the
        /// type of the account.</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountName(
                string? lpSystemName,
                string lpAccountName,
                IntPtr Sid,
                ref uint cbSid,
                System.Text.StringBuilder? ReferencedDomainName,
                ref uint cchReferencedDomainName,
                out SID_NAME_USE peUse);

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="handle">A valid handle to an open object.</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Values start at 0 in native order; their positions must not change, because the state is
        /// copied directly from the native structure.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,              // User logged on to WinStation
            WTSConnected,           // WinStation connected to client
            WTSConnectQuery,        // In the process of connecting to client
            WTSShadow,              // Shadowing another WinStation
            WTSDisconnected,        // WinStation logged on without client
            WTSIdle,                // Waiting for client to connect
            WTSListen,              // WinStation is listening for connection
            WTSReset,               // WinStation is being reset
            WTSDown,                // WinStation is down due to error
            WTSInit,                // WinStation in initialization
        }

        public class SessionInfo
        {
            public int SessionId { get; set; }
            public WTS_CONNECTSTATE_CLASS State { get; set; }
            public string WinStationName { get; set; }
        }

        /// <summary>
        /// Open a handle to the specified Terminal Services server
        /// </summary>
        /// <param name="Name">Name of server (running Terminal Services) to open handle to.</param>
        /// <returns></returns>
        public static IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }

        /// <summary>
        /// Close a handle to the specified Terminal Services server.
        /// </summary>
        /// <param name="ServerHandle">Handle to the server to close.</param>
        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        /// <summary>
        /// Get a list of session information for all server sessions
        /// </summary>
        /// <returns></returns>
        public static List<SessionInfo> ListSessions()
        {
            Logger.Debug("Getting list of sessions on local server.");

            IntPtr serverHandle = IntPtr.Zero;
            List<SessionInfo> retList = new List<SessionInfo>();
            IntPtr sessionInfoPtr = IntPtr.Zero;

            try
            {
                // Populate session information buffer with pointer to session information
                Int32 sessionCount = 0;
                // serverHandle stays IntPtr.Zero, which the WTS API treats as the local server, so
                // OpenServer is not needed here. A zero return means failure and leaves the list
                // empty.
                Int32 retval = WTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount);
                // Entry size used as the stride through the native array; the struct layout must
                // match the native WTS_SESSION_INFO exactly, or every entry after the first is
                // misread.
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The native array is walked with pointer arithmetic; each entry is dataSize bytes
                // after the previous one, e.g. entry 2 starts at sessionInfoPtr + 2 * dataSize.
                long current = (long)sessionInfoPtr;

                // Iterate through all user sessions and add to return list
                if (retval != 0)
                {
                    for (int i = 0; i < sessionCount; i++)
                    {
                        // pWinStationName is copied into a managed string here, so the list stays
                        // valid after WTSFreeMemory releases the native array.
                        WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(current), typeof(WTS_SESSION_INFO));
                        current += dataSize;

                        retList.Add(new SessionInfo
                        {
                            SessionId = sessionInfo.SessionID,
                            State = sessionInfo.State,
                            WinStationName = sessionInfo.pWinStationName
                        });
                    }
                }

                Logger.Debug($"Session list gotten. Returning: {retList.Count} sessions.");
            }
            catch (Win32Exception ex)
            {
                Logger.Error($"Error listing sessions on local server. Error: {ex}");
            }
            finally
            {
                // The native array is freed whether or not copying succeeded; sessionInfoPtr
                // remains zero when enumeration allocated nothing.
                if(sessionInfoPtr != IntPtr.Zero)
                {
                    WTSFreeMemory(sessionInfoPtr);
                }
            }

            return retList;
        }

        public static string GetProcessUserSid(Process targetProcess)
        {
            IntPtr primaryToken = ProcessUtil.ProcessAsUser.GetPrimaryToken(targetProcess.Id);
            if (primaryToken == IntPtr.Zero)
            {
                Logger.Error($"Failed to obtain primary token for process {targetProcess.Id}.");
                return string.Empty;
            }

            // The wrapper takes ownership of the primary token and closes it when the using block
            // ends, including on an early return or exception.
            using (SafeAccessTokenHandle handle = new SafeAccessTokenHandle(primaryToken))
            {
                // The raw handle is only borrowed for the call; it stays open until the
                // SafeAccessTokenHandle is disposed.
                return GetTokenUserSid(handle.DangerousGetHandle());
            }
        }

        public static string LookupAccountSid(string accountName, string? systemName = null)
        {
            // Null, empty or whitespace-only names return an empty string without calling the
            // native lookup.
            if (string.IsNullOrWhiteSpace(accountName))
            {
                return string.Empty;
            }

            uint sidSize = 0;
            uint domainNameSize = 0;

            // The first call passes a null buffer and zero sizes only to learn the sizes; it is
            // expected to fail, and only ERROR_INSUFFICIENT_BUFFER means the sizes were filled in.
            // Any other error, such as an unknown account, ends the lookup here with an empty
            // string.
            _ = LookupAccountName(systemName, accountName, IntPtr.Zero, ref sidSize, null, ref domainNameSize, out _);
            int errorCode = Marshal.GetLastWin32Error();

            if (errorCode != ERROR_INSUFFICIENT_BUFFER)
            {
                Logger.Error("Failed to size SID lookup for account: " + accountName + ". Error: " + new Win32Exception(errorCode).Message);
                return string.Empty;
            }

            // sidSize and domainNameSize now hold the sizes reported by the sizing call; the
            // second call must receive the same counts, or it fails again with an insufficient
            // buffer.
            IntPtr sid = Marshal.AllocHGlobal(Convert.ToInt32(sidSize));
            try
            {
                System.Text.StringBuilder domainName = new System.Text.StringBuilder(Convert.ToInt32(domainNameSize));
                if (!LookupAccountName(systemName, accountName, sid, ref sidSize,
                    domainName, ref domainNameSize, out _))
                {
                    Logger.Error("Failed to look up SID for account: " + accountName + ". Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    return string.Empty;
                }

                // The SID is converted while the buffer is still allocated, because the finally
                // block frees it as soon as this returns.
                return ConvertSidPointerToString(sid);
            }
            finally
            {
                Marshal.FreeHGlobal(sid);
            }
        }

        public static int GetTokenSessionId(IntPtr token)
        {
            uint tokenInformationLength = 0;
            // Sizing call with a null buffer and zero length; its return value is ignored because
            // only the reported length matters. If the token is invalid the length may stay 0, the
            // allocation is then empty and the second call fails, which returns -1.
            GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenSessionId, IntPtr.Zero,
                tokenInformationLength, out tokenInformationLength);
            Logger.Debug($"Token information length: {tokenInformationLength}.");

            // The session ID is a single DWORD, so a successful query reports 4 bytes; the first
            // four bytes of the buffer are read below.
            IntPtr tokenInformation = Marshal.AllocHGlobal(Convert.ToInt32(tokenInformationLength));
            try
            {
                if (!GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenSessionId, tokenInformation, tokenInformationLength, out tokenInformationLength))
                {
                    Logger.Error("Failed to obtain token information for token.");
                    // -1 marks failure, since 0 is a valid session ID.
                    return -1;
                }

                Logger.Debug("Reading 32-bits from token information buffer.");
                Int32 sessionId = Marshal.ReadInt32(tokenInformation);
                Logger.Debug($"Read 32-bits from token information buffer. Value: {sessionId}.");

                return sessionId;
            }
            finally
            {
                Marshal.FreeHGlobal(tokenInformation);
            }
        }

        public static string GetTokenUserSid(IntPtr token)
        {
            uint tokenInformationLength = 0;
            // Same two-step pattern as above: the first call only reports how many bytes the
            // TOKEN_USER block needs, including the SID it points to.
            GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero,
                tokenInformationLength, out tokenInformationLength);

            IntPtr tokenInformation = Marshal.AllocHGlobal(Convert.ToInt32(tokenInformationLength));
            try
            {
                if (!GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, tokenInformation, tokenInformationLength, out tokenInformationLength))
                {
                    Logger.Error("Failed to obtain token information for token.");
                    return string.Empty;
                }

                // TOKEN_USER.User.Sid points inside this same buffer, so the SID must be converted
                // before the buffer is freed in the finally block.
                TOKEN_USER tokenUser = (TOKEN_USER)Marshal.PtrToStructure(tokenInformation, typeof(TOKEN_USER));
                return ConvertSidPointerToString(tokenUser.User.Sid);
            }
            finally
            {
                Marshal.FreeHGlobal(tokenInformation);
            }
        }

        /// <summary>
        /// Return the user token for the specified session.
        /// </summary>
        /// <param name="sessionId">The session ID to return WTS user token for.</param>
        /// <returns></returns>
        public static SafeHandle? GetTokenHandle(uint sessionId)
        {
            IntPtr token = IntPtr.Zero;

            if (!WTSQueryUserToken(sessionId, out token))
            {
                Logger.Error($"Failed to obtain user token for session: {sessionId}. Error: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
                return null;
            }

            // The caller owns the returned handle and must dispose it to close the token.
            return new SafeAccessTokenHandle(token);
        }

        /// <summary>
        /// Get the user SID associated with the specified sessions token.
        /// </summary>
        /// <param name="sessionId">The session ID to return SID for.</param>
        /// <returns>The associated SID of the user token or SYSTEM if not found.</returns>
        public static string GetUserSid(uint sessionId)
        {
            // Defaults to the well-known SID string of the local SYSTEM account, returned when the
            // session has no user token or its SID cannot be read.
            string sid = "S-1-5-18";
            IntPtr token = IntPtr.Zero;

            try
            {
                if (!WTSQueryUserToken(sessionId, out token))
                {
                    Logger.Error($"Failed to obtain user token for session: {sessionId}. Error: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
                    return sid;
                }

                string tokenSid = GetTokenUserSid(token);
                // An empty result means the token lookup failed, so the SYSTEM default is kept.
                if (!string.IsNullOrEmpty(tokenSid))
                {
                    sid = tokenSid;
                }
            }
            finally
            {
                // The token is closed here because it is not wrapped in a SafeHandle; the zero
                // check skips CloseHandle when WTSQueryUserToken produced no token.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }

            return sid;
        }

        private static string ConvertSidPointerToString(IntPtr sid)
        {
            // A null SID pointer yields an empty string, the same value used for every other
            // failure in this class.
            if (sid == IntPtr.Zero)
            {
                return string.Empty;
            }

            if (!ConvertSidToStringSid(sid, out IntPtr stringSid))
            {
                Logger.Error("Failed to convert SID to string. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                return string.Empty;
            }

            try
            {
                // The string returned by ConvertSidToStringSid is allocated by the system, so it
                // is released with LocalFree rather than a Marshal free call.
                return Marshal.PtrToStringAuto(stringSid) ?? string.Empty;
            }
            finally
            {
                LocalFree(stringSid);
            }
        }
    }
}
