/*
 * Finds the local application data folder of the user at the console, even when the process runs
 * as the SYSTEM account, whose own profile would give the wrong folder. Outside SYSTEM it uses the
 * current user's folder. As SYSTEM it takes the token of the active console session and asks the
 * shell to resolve the folder for that token. If that fails or throws, it reads the user's profile
 * path from the registry ProfileList key and appends AppData\Local, and it returns null when
 * neither route yields a path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;

namespace ACSetup
{
    public static class LocalAppDataHelper
    {
        private static readonly Guid FOLDERID_LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr ptr);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);


        public static string GetLocalAppDataPath()
        {
            // A caller that is not SYSTEM already runs as the user whose folder is wanted, so the
            // framework lookup is enough.
            if (!IsRunningAsSystem())
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                IntPtr userToken;
                // Fails when no user is logged on at the console, among other cases, and the
                // registry route is tried instead.
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    return GetLocalAppDataFromRegistry();
                }

                try
                {
                    IntPtr pathPtr;
                    // Passing the user token makes the shell resolve the folder for that user
                    // rather than for SYSTEM; a result of 0 is S_OK.
                    int result = SHGetKnownFolderPath(FOLDERID_LocalAppData, 0, userToken, out pathPtr);
                    if (result == 0)
                    {
                        string path = Marshal.PtrToStringUni(pathPtr);
                        // The shell allocates the string with the COM task allocator, so it is
                        // freed once it has been copied into a managed string.
                        CoTaskMemFree(pathPtr);
                        return path;
                    }
                    CoTaskMemFree(pathPtr);
                }
                finally
                {
                    // Runs on every path out of the inner block, including the early return, so
                    // the token handle is always released.
                    CloseHandle(userToken);
                }
            }
            catch
            {
            }

            // Reached when the shell call fails or throws; this fallback can itself return null.
            return GetLocalAppDataFromRegistry();
        }


        private static bool IsRunningAsSystem()
        {
            return WindowsIdentity.GetCurrent().IsSystem;
        }

        private static string GetLocalAppDataFromRegistry()
        {
            string sid = GetActiveUserSid();
            if (sid == null)
            {
                return null;
            }

            // ProfileList holds one subkey per profile, named by the SID string, for example
            // S-1-5-21-....
            string profileKeyPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid;
            using (var key = Registry.LocalMachine.OpenSubKey(profileKeyPath))
            {
                if (key != null)
                {
                    string userPath = key.GetValue("ProfileImagePath") as string;
                    if (!string.IsNullOrEmpty(userPath))
                    {
                        // The stored profile path may contain environment variables such as
                        // %SystemDrive%, so it is expanded before AppData\Local is appended.
                        userPath = Environment.ExpandEnvironmentVariables(userPath);
                        return Path.Combine(userPath, "AppData", "Local");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Opens a fresh token for the console session, returns its user SID as a string, and
        /// closes the token; returns null when no token can be obtained.
        /// </summary>
        private static string GetActiveUserSid()
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            IntPtr userToken;

            if (WTSQueryUserToken(sessionId, out userToken))
            {
                try
                {
                    using (var identity = new WindowsIdentity(userToken))
                    {
                        return identity.User?.Value;
                    }
                }
                finally
                {
                    CloseHandle(userToken);
                }
            }

            return null;
        }
    }
}
