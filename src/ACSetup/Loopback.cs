/*
 * Makes sure one app container package, named by a fixed package family name, is exempt from the
 * network isolation rule that blocks loopback traffic. CheckUWPLoopback reads every app container
 * and the current exemption list through FirewallAPI. For the container whose name matches, it
 * either confirms that the container is already exempt or appends its SID to the list and writes
 * the whole list back. When no match ends up exempt, or anything throws, it runs
 * CheckNetisolation.exe to remove and re-add the exemption instead. Every step is logged to a file
 * under the common application data folder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
namespace ACSetup
{
    internal class Loopback
    {
        internal struct INET_FIREWALL_AC_BINARIES
        {
            public uint count;
            public IntPtr binaries;
        }

        internal struct INET_FIREWALL_AC_CAPABILITIES
        {
            public uint count;
            public IntPtr capabilities;
        }

        /// <summary>
        /// Managed mirror of the native app container record; field order and types must match the
        /// native layout, because entries are read with Marshal.PtrToStructure at a stride of
        /// Marshal.SizeOf.
        /// </summary>
        internal struct INET_FIREWALL_APP_CONTAINER
        {
            internal IntPtr appContainerSid;
            internal IntPtr userSid;
            [MarshalAs(UnmanagedType.LPWStr)] public string appContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string displayName;
            [MarshalAs(UnmanagedType.LPWStr)] public string description;
            internal INET_FIREWALL_AC_CAPABILITIES capabilities;
            internal INET_FIREWALL_AC_BINARIES binaries;
            [MarshalAs(UnmanagedType.LPWStr)] public string workingDirectory;
            [MarshalAs(UnmanagedType.LPWStr)] public string packageFullName;
        }

        /// <summary>
        /// One entry of the loopback exemption list; the config get and set functions both work on
        /// arrays of these.
        /// </summary>
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        private enum NETISO_FLAG
        {
            NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x1,

            /// <summary>
            /// Only this value is passed, to NetworkIsolationEnumAppContainers.
            /// </summary>
            NETISO_FLAG_MAX = 0x2
        }

        /// <summary>
        /// Containers from the last enumeration; their SID pointers refer into the native block
        /// held in _pACs.
        /// </summary>
        internal List<INET_FIREWALL_APP_CONTAINER> _AppList;
        /// <summary>
        /// Current exemption list; SetUWPLoopback extends it in place and then writes it back
        /// whole.
        /// </summary>
        internal List<SID_AND_ATTRIBUTES> _AppListConfig;
        /// <summary>
        /// Start of the native array returned by the enumeration, released in the finalizer.
        /// </summary>
        internal IntPtr _pACs;

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSid, out String strSid);

        [DllImport("FirewallAPI.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void NetworkIsolationFreeAppContainers(IntPtr pACs);

        [DllImport("FirewallAPI.dll")]
        internal static extern uint NetworkIsolationGetAppContainerConfig(
            out uint pdwCntACs,
            out IntPtr appContainerSids
        );

        [DllImport("FirewallAPI.dll")]
        private static extern uint NetworkIsolationSetAppContainerConfig(
            uint pdwCntACs,
            SID_AND_ATTRIBUTES[] appContainerSids
        );

        [DllImport("FirewallAPI.dll")]
        internal static extern uint NetworkIsolationEnumAppContainers(
            uint Flags,
            out uint pdwCntPublicACs,
            out IntPtr ppACs
        );

        /// <summary>
        /// The enumeration buffer is released only when this object is collected, so the SID
        /// pointers in _AppList stay usable while the object is alive.
        /// </summary>
        ~Loopback()
        {
            NetworkIsolationFreeAppContainers(_pACs);
        }

        public void CheckUWPLoopback()
        {
            ShowLog("CheckUWPLoopback");

            try
            {
                // Becomes true only if the matching container was already exempt or the native
                // write succeeded.
                var found = false;

                _pACs = IntPtr.Zero;
                _AppList = PI_NetworkIsolationEnumAppContainers();

                _AppListConfig = PI_NetworkIsolationGetAppContainerConfig();
                foreach (var app in _AppList)
                {
                    ShowLog("appContainerName: " + app.appContainerName.ToLower());

                    // Both sides are lowered, so the name match ignores case.
                    if (app.appContainerName.ToLower() == "B9ECED6F.ArmouryCrate_qmba6cd70vzyy".ToLower())
                    {
                        if (!CheckLoopback(app.appContainerSid))
                        {
                            if (SetUWPLoopback(app.appContainerSid))
                            {
                                found = true;
                            }
                        }
                        else
                        {
                            found = true;
                        }
                    }
                }

                // Covers both the case where no container matched and the case where the native
                // write failed.
                if (!found)
                {
                    SetUWPLoopbackWithCheckNetisolation();
                }
            }
            catch (Exception e)
            {
                ShowLog("CheckUWPLoopback fail: " + e.Message);
                // An exception anywhere in the native path also falls back to the command-line
                // tool.
                SetUWPLoopbackWithCheckNetisolation();
            }

            ShowLog("CheckUWPLoopback end");
        }

        /// <summary>
        /// Compares SIDs by their string form, converting both SIDs for each exemption entry, and
        /// returns true on the first entry whose string equals the container's.
        /// </summary>
        private bool CheckLoopback(IntPtr appContainerSid)
        {
            ShowLog("CheckLoopback");

            foreach (var app in _AppListConfig)
            {
                ConvertSidToStringSid(app.Sid, out string exemptSid);
                ConvertSidToStringSid(appContainerSid, out string containerSid);

                if (exemptSid == containerSid)
                {
                    ShowLog("Find app in _AppListConfig");
                    return true;
                }
            }

            ShowLog("CheckLoopback end");
            return false;
        }

        /// <summary>
        /// Reads the exemption list. The call returns a count and a pointer to a packed
        /// SID_AND_ATTRIBUTES array, which is walked by adding the struct size at each step. Only
        /// the struct values are copied, so the Sid fields still point into native memory.
        /// </summary>
        private static List<SID_AND_ATTRIBUTES> PI_NetworkIsolationGetAppContainerConfig()
        {
            ShowLog("PI_NetworkIsolationGetAppContainerConfig");

            var pACs = IntPtr.Zero;
            uint pdwCntACs = 0;
            List<SID_AND_ATTRIBUTES> sids = new List<SID_AND_ATTRIBUTES>();

            GCHandle INET_FIREWALL_APP_CONTAINER_Count = GCHandle.Alloc(pdwCntACs, GCHandleType.Pinned);
            GCHandle INET_FIREWALL_APP_CONTAINER_Entity = GCHandle.Alloc(pACs, GCHandleType.Pinned);

            var ret = NetworkIsolationGetAppContainerConfig(out pdwCntACs, out pACs);
            ShowLog("NetworkIsolationGetAppContainerConfig retval: " + ret);

            int size = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
            // With a count of 0 the loop does not run and an empty list is returned.
            for (int i = 0; i < pdwCntACs; i++)
            {
                SID_AND_ATTRIBUTES sid = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(pACs, typeof(SID_AND_ATTRIBUTES));
                sids.Add(sid);

                // Example: in a 64-bit process the struct is 16 bytes (an 8-byte pointer plus a
                // 4-byte value and padding), so entry i is read at the base address plus 16 × i.
                pACs = new IntPtr((long)pACs + size);
            }

            INET_FIREWALL_APP_CONTAINER_Count.Free();
            INET_FIREWALL_APP_CONTAINER_Entity.Free();

            ShowLog("PI_NetworkIsolationGetAppContainerConfig end");

            return sids;
        }

        /// <summary>
        /// Lists all app containers. The LPWStr fields become managed strings during the copy,
        /// while appContainerSid and userSid keep pointing into the native array.
        /// </summary>
        private List<INET_FIREWALL_APP_CONTAINER> PI_NetworkIsolationEnumAppContainers()
        {
            ShowLog("PI_NetworkIsolationEnumAppContainers");

            IntPtr pACs = IntPtr.Zero;
            uint pdwCntPublicACs = 0;
            List<INET_FIREWALL_APP_CONTAINER> appContainers = new List<INET_FIREWALL_APP_CONTAINER>();

            GCHandle INET_FIREWALL_APP_CONTAINER_Count = GCHandle.Alloc(pdwCntPublicACs, GCHandleType.Pinned);
            GCHandle INET_FIREWALL_APP_CONTAINER_Entity = GCHandle.Alloc(pACs, GCHandleType.Pinned);

            var ret = NetworkIsolationEnumAppContainers((uint)NETISO_FLAG.NETISO_FLAG_MAX, out pdwCntPublicACs, out pACs);
            ShowLog("NetworkIsolationEnumAppContainers retval: " + ret);
            // Saved before the walk, because pACs is advanced below and the start address is what
            // must be freed.
            _pACs = pACs;

            int size = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));
            for (int i = 0; i < pdwCntPublicACs; i++)
            {
                INET_FIREWALL_APP_CONTAINER ifac = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(pACs, typeof(INET_FIREWALL_APP_CONTAINER));
                appContainers.Add(ifac);

                pACs = new IntPtr((long)pACs + size);
            }

            INET_FIREWALL_APP_CONTAINER_Count.Free();
            INET_FIREWALL_APP_CONTAINER_Entity.Free();

            ShowLog("PI_NetworkIsolationEnumAppContainers end ");

            return appContainers;
        }

        /// <summary>
        /// Appends the container SID with zero attributes and passes the complete list to the set
        /// call, which takes the full array rather than a single addition; a return value of 0
        /// means success.
        /// </summary>
        private bool SetUWPLoopback(IntPtr appContainerSid)
        {
            ShowLog("SetUWPLoopback");

            SID_AND_ATTRIBUTES sid = new SID_AND_ATTRIBUTES();
            sid.Attributes = 0x0;
            sid.Sid = appContainerSid;

            _AppListConfig.Add(sid);
            if (NetworkIsolationSetAppContainerConfig((uint)_AppListConfig.Count, _AppListConfig.ToArray()) == 0)
            {
                ShowLog("NetworkIsolationSetAppContainerConfig success");
                return true;
            }

            ShowLog("NetworkIsolationSetAppContainerConfig fail");

            return false;
        }

        /// <summary>
        /// Generic form of the pointer walks above: element i is read at unmanagedArray + i ×
        /// Marshal.SizeOf(T), and a length of 0 gives an empty array.
        /// </summary>
        public static void MarshalUnmananagedArray2Struct<T>(IntPtr unmanagedArray, uint length, out T[] mangagedArray)
        {
            var size = Marshal.SizeOf(typeof(T));
            mangagedArray = new T[length];

            for (int i = 0; i < length; i++)
            {
                IntPtr ins = new IntPtr(unmanagedArray.ToInt64() + i * size);
                mangagedArray[i] = Marshal.PtrToStructure<T>(ins);
            }
        }

        /// <summary>
        /// Appends one line with the local time and the process id to a fixed diagnosis file,
        /// creating the folder first. Every exception is caught, so a logging failure does not
        /// reach the caller.
        /// </summary>
        public static void ShowLog(string message)
        {
            try
            {
                var path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "BRIVERIA\\ARMOURY CRATE Diagnosis\\"
                    );

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                using (StreamWriter sw = new StreamWriter(Path.Combine(path, "ArmouryCrate.Win32Manager.txt"), true))
                {
                    sw.WriteLine("[" + DateTime.Now.ToString() + " " + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + message);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Runs the system CheckNetisolation tool twice with the same package name: first with -d
        /// to delete the exemption, then with -a to add it. Each run is given up to five seconds.
        /// </summary>
        private static void SetUWPLoopbackWithCheckNetisolation()
        {
            ShowLog("SetUWPLoopbackWithCheckNetisolation");

            try
            {
                System.Diagnostics.Process proc = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = @"C:\Windows\System32\CheckNetisolation.exe",
                        Arguments = @"loopbackexempt -d -n=B9ECED6F.ArmouryCrate_qmba6cd70vzyy",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    }
                );

                // The add step runs only if the delete step exits within 5000 ms; otherwise the
                // first process is disposed and nothing is added.
                if (proc.WaitForExit(5 * 1000))
                {
                    proc.Dispose();
                    proc = System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = @"C:\Windows\System32\CheckNetisolation.exe",
                            Arguments = @"loopbackexempt -a -n=B9ECED6F.ArmouryCrate_qmba6cd70vzyy",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        }
                    );
                    proc.WaitForExit(5 * 1000);
                }
                // Disposes whichever process was started last.
                proc.Dispose();
            }
            catch (Exception e)
            {
                ShowLog("SetUWPLoopbackWithCheckNetisolation error: " + e.Message);
            }

            ShowLog("SetUWPLoopbackWithCheckNetisolation end");
        }
    }
}
