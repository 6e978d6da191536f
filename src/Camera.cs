/*
 * Builds a read-only snapshot of the cameras on this machine and of the settings and programs that
 * affect them. Read calls several independent readers in turn and stores each result, or a failure
 * flag, in a new CameraSnapshot: a WMI device query, a Media Foundation enumeration for the first
 * video source, a scan of running processes, the consent registry values, and the registry's
 * per-app usage timestamps. Once both names are known, Read flags the WMI device whose name
 * matches the Media Foundation pick. Media Foundation is started and shut down inside each
 * enumeration call, so Read keeps no state between calls. The Word, PermissionText and AnyBlocked
 * helpers turn the three-valued consent results into wording and a blocked test, and they treat an
 * unreadable value differently from a blocked one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ProctorReady
{
    // The camera, and who owns it on this machine: the device list, the camera a browser opens
    // first, the apps that publish or manage cameras, the Settings > Privacy > Camera toggles and
    // whatever is capturing right now.
    //
    // Nothing here writes the consent values; it only reads them.
    public static class Camera
    {
        /// <summary>
        /// The trailing backslash lets a capability name be appended directly, so "webcam" gives
        /// the full key path.
        /// </summary>
        private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
        /// <summary>
        /// InUse reads its per-app usage entries under this key in the current user's hive. It is
        /// the same path that ReadConsent builds for "webcam".
        /// </summary>
        private const string ConsentKey = ConsentStore + "webcam";
        private const int MF_VERSION = 0x00020070;
        private const int MFSTARTUP_LITE = 0x1;

        // Words in the names of virtual cameras and the tools that publish a second camera on top
        // of the real one.
        public static readonly string[] VirtualWords = { "virtual", "obs", "snap camera", "manycam", "xsplit",
            "broadcast", "camo", "droidcam", "iriun", "epoccam" };

        /// <summary>
        /// Keys are lowercase because ManagerApps lowercases each process name before looking it
        /// up. Several keys map to one display name, so a tool that runs as more than one process
        /// is still reported once.
        /// </summary>
        private static readonly Dictionary<string, string> Managers = new Dictionary<string, string>
        {
            {"obs64","OBS"},{"obs32","OBS"},
            {"manycam","ManyCam"},{"manycamservice","ManyCam"},
            {"xsplit.vcam","XSplit VCam"},{"xsplitvcam","XSplit VCam"},{"xsplit vcam","XSplit VCam"},
            {"snap camera","Snap Camera"},
            {"nvidia broadcast","NVIDIA Broadcast"},{"nvidia broadcast ui","NVIDIA Broadcast"},
            {"camo","Camo"},{"camo studio","Camo"},
            {"droidcamapp","DroidCam"},{"droidcam","DroidCam"},
            {"iriunwebcam","Iriun"},
            {"epoccamservice","EpocCam"},{"epoccam","EpocCam"},
            {"lghub","Logitech G HUB"},{"lghub_agent","Logitech G HUB"},
            {"logitune","Logi Tune"},{"logitunemanager","Logi Tune"},{"logicapture","Logitech Capture"},
            {"camera hub","Elgato Camera Hub"},
            {"razer synapse","Razer Synapse"},{"razer synapse 3","Razer Synapse"},{"razerappengine","Razer Synapse"},
        };

        public static bool IsVirtual(string name)
        {
            // A null name becomes empty, and an empty name matches no word, so it is never
            // virtual.
            string n = (name ?? "").ToLowerInvariant();
            // This is a plain substring test, so any word found anywhere in the name is enough.
            // For example, "OBS Virtual Camera" lowercases to a string that contains both "obs"
            // and "virtual".
            return VirtualWords.Any(w => n.Contains(w));
        }

        // One pass, one snapshot.
        //
        // Each read is isolated: a failing Media Foundation call, a denied registry, a dead WMI
        // service loses that one line and reports in the log.
        public static CameraSnapshot Read()
        {
            var s = new CameraSnapshot();
            // A null list together with CamerasFailed set means the query failed. An empty list
            // means the query worked and found no devices.
            try { s.Cameras = Devices(); }
            catch (Exception e) { s.CamerasFailed = true; Log.Write("Camera list unreadable: " + e.Message); }
            try { s.BrowserPick = FirstCaptureDevice(); }
            catch (Exception e) { s.BrowserPickFailed = true; Log.Write("Camera order (Media Foundation) unreadable: " + e.Message); }
            // The flag is set only when both reads succeeded. If the Media Foundation name matches
            // no WMI device, no camera is flagged; if several devices share the name, only the
            // first is flagged.
            if (s.BrowserPick != null && s.Cameras != null)
            {
                var first = s.Cameras.FirstOrDefault(c => string.Equals(c.Name, s.BrowserPick, StringComparison.OrdinalIgnoreCase));
                if (first != null) first.BrowserDefault = true;
            }
            try { s.ManagerApps = ManagerApps(); }
            catch (Exception e) { s.ManagerAppsFailed = true; Log.Write("Camera apps unreadable: " + e.Message); }
            // This call needs no try block because Allowed catches and logs its own registry
            // errors and returns null for them.
            ReadConsent("webcam", "Camera", out s.Access, out s.Apps, out s.DesktopApps);
            try { s.InUse = InUse(); }
            catch (Exception e) { s.InUseFailed = true; Log.Write("Camera use unreadable: " + e.Message); }
            return s;
        }

        private static List<CameraDevice> Devices()
        {
            var list = new List<CameraDevice>();
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // A missing error code counts as 0, so such a device is reported as Ok.
                    int code = mo["ConfigManagerErrorCode"] != null ? Convert.ToInt32(mo["ConfigManagerErrorCode"]) : 0;
                    string n = (mo["Name"] ?? "").ToString();
                    list.Add(new CameraDevice
                    {
                        Name = n,
                        DeviceId = (mo["PNPDeviceID"] ?? "").ToString(),
                        ErrorCode = code,
                        State = code == 0 ? CameraState.Ok : (code == 22 ? CameraState.Disabled : CameraState.Error),
                        Virtual = IsVirtual(n)
                    });
                }
            }
            return list;
        }

        private static List<string> ManagerApps()
        {
            var found = new List<string>();
            // Each Process is disposed in the finally block, whether or not it matched.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string friendly;
                    // ProcessName has no ".exe" suffix, which is why the keys carry none. The
                    // Contains check means obs64 and obs32 running together add "OBS" only once,
                    // in the order first seen.
                    if (Managers.TryGetValue(p.ProcessName.ToLowerInvariant(), out friendly) && !found.Contains(friendly))
                        found.Add(friendly);
                }
                catch { }
                finally { p.Dispose(); }
            }
            return found;
        }

        // One permission, three doors: the machine-wide switch, the user's switch for apps, and the
        // Desktop apps subkey that browsers are filed behind. A door with no value reads as allowed.
        // Nothing writes these doors. `capability` is "microphone" or "webcam".
        public static void ReadConsent(string capability, string label,
            out bool? access, out bool? apps, out bool? desktopApps)
        {
            string path = ConsentStore + capability;
            access = Allowed(label, Registry.LocalMachine, path);
            apps = Allowed(label, Registry.CurrentUser, path);
            desktopApps = Allowed(label, Registry.CurrentUser, path + @"\NonPackaged");
        }

        private static bool? Allowed(string label, RegistryKey hive, string path)
        {
            try
            {
                using (RegistryKey k = hive.OpenSubKey(path))
                {
                    // A missing key or a missing "Value" both leave v null. A value stored as
                    // something other than a string also becomes null here.
                    var v = k == null ? null : k.GetValue("Value") as string;
                    // Only "Deny", in any letter case, gives false. Null, "Allow" or any other
                    // string gives true.
                    return !string.Equals(v, "Deny", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                Log.Write(label + " permission unreadable (" + hive.Name + @"\" + path + "): " + e.Message);
                // Null means "could not read". Word reports it as such, and AnyBlocked does not
                // count it as blocked.
                return null;
            }
        }

        // Everything holding the capture right now. A started entry whose LastUsedTimeStop is still
        // zero is in use. Packaged apps are listed by their key name, desktop apps by the file name
        // of the executable they are keyed on.
        private static List<string> InUse()
        {
            var names = new List<string>();
            using (RegistryKey ck = Registry.CurrentUser.OpenSubKey(ConsentKey))
            {
                // If the key is missing, the result is an empty list rather than null.
                if (ck == null) return names;
                foreach (string key in ck.GetSubKeyNames())
                    if (key != "NonPackaged" && Using(ck, key)) names.Add(key);
                using (RegistryKey np = ck.OpenSubKey("NonPackaged"))
                {
                    if (np != null) foreach (string key in np.GetSubKeyNames())
                        if (Using(np, key)) names.Add(System.IO.Path.GetFileName(key.Replace('#', '\\')));
                }
            }
            return names;
        }

        private static bool Using(RegistryKey parent, string name)
        {
            using (RegistryKey k = parent.OpenSubKey(name))
            {
                if (k == null) return false;
                // A missing value defaults to 0. An entry that was never started, or one with a
                // nonzero stop time, is therefore not counted as in use.
                return Convert.ToInt64(k.GetValue("LastUsedTimeStart", 0L)) != 0
                    && Convert.ToInt64(k.GetValue("LastUsedTimeStop", 0L)) == 0;
            }
        }

        // count==0 from MFEnumDeviceSources is not an error - it is MF's way of writing "no webcams".
        private static readonly Guid SourceType = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
        private static readonly Guid VidCap = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
        private static readonly Guid FriendlyName = new Guid("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");

        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFShutdown();
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);
        [DllImport("mf.dll", ExactSpelling = true)] private static extern int MFEnumDeviceSources(IMFAttributes attributes, out IntPtr activates, out int count);

        [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFAttributes
        {
            [PreserveSig] int GetItem(ref Guid key, IntPtr value);
            [PreserveSig] int GetItemType(ref Guid key, out int type);
            [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out int result);
            [PreserveSig] int Compare(IntPtr theirs, int matchType, out int result);
            [PreserveSig] int GetUINT32(ref Guid key, out int value);
            [PreserveSig] int GetUINT64(ref Guid key, out long value);
            [PreserveSig] int GetDouble(ref Guid key, out double value);
            [PreserveSig] int GetGUID(ref Guid key, out Guid value);
            [PreserveSig] int GetStringLength(ref Guid key, out int length);
            [PreserveSig] int GetString(ref Guid key, IntPtr buffer, int size, out int length);
            [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
            [PreserveSig] int GetBlobSize(ref Guid key, out int size);
            [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
            [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
            [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr obj);
            [PreserveSig] int SetItem(ref Guid key, IntPtr value);
            [PreserveSig] int DeleteItem(ref Guid key);
            [PreserveSig] int DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            [PreserveSig] int SetUINT64(ref Guid key, long value);
            [PreserveSig] int SetDouble(ref Guid key, double value);
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        }

        private static string FirstCaptureDevice()
        {
            // The check comes before the try block on purpose: if startup fails, the method throws
            // without calling MFShutdown, which the finally block pairs only with a successful
            // start.
            int hr = MFStartup(MF_VERSION, MFSTARTUP_LITE);
            if (hr != 0) throw new COMException("MFStartup failed", hr);
            IMFAttributes attrs = null;
            IntPtr list = IntPtr.Zero;
            int count = 0;
            try
            {
                hr = MFCreateAttributes(out attrs, 1);
                if (hr != 0) throw new COMException("MFCreateAttributes failed", hr);
                Guid sourceType = SourceType, vidCap = VidCap;
                // Setting SourceType to VidCap restricts the enumeration to the video sources that
                // BrowserPick describes.
                hr = attrs.SetGUID(ref sourceType, ref vidCap);
                if (hr != 0) throw new COMException("SetGUID failed", hr);
                hr = MFEnumDeviceSources(attrs, out list, out count);
                if (hr != 0) throw new COMException("MFEnumDeviceSources failed", hr);
                // The array and count are still released by the finally block, which does nothing
                // for a count of zero.
                if (count == 0) return null;
                // list is an array of count interface pointers, and only the first is read.
                // Wrapping it adds a reference of its own, which the inner finally releases; the
                // finally block below drops the array's own reference to every entry.
                var first = (IMFAttributes)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(list));
                try
                {
                    Guid friendly = FriendlyName;
                    IntPtr s;
                    int len;
                    // A missing friendly name returns null instead of throwing, so Read does not
                    // set BrowserPickFailed in that case.
                    if (first.GetAllocatedString(ref friendly, out s, out len) != 0) return null;
                    // The string was allocated by Media Foundation and is freed with FreeCoTaskMem
                    // once copied, even if the copy throws.
                    try { return Marshal.PtrToStringUni(s, len); }
                    finally { Marshal.FreeCoTaskMem(s); }
                }
                finally { Marshal.ReleaseComObject(first); }
            }
            finally
            {
                if (list != IntPtr.Zero)
                {
                    // Each entry is read at its offset in the pointer-sized array and released
                    // before the array itself is freed.
                    for (int i = 0; i < count; i++) Marshal.Release(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                    Marshal.FreeCoTaskMem(list);
                }
                if (attrs != null) Marshal.ReleaseComObject(attrs);
                MFShutdown();
            }
        }

        public static string Word(bool? allowed)
        {
            // null gives "could not read", false gives "blocked" and true gives "allowed".
            return allowed == null ? "could not read" : (allowed == false ? "blocked" : "allowed");
        }

        public static string PermissionText(CameraSnapshot s, string sep)
        {
            return PermissionText("Camera", s.Access, s.Apps, s.DesktopApps, sep);
        }

        // The shared wording for one permission and its three doors.
        public static string PermissionText(string label, bool? access, bool? apps, bool? desktopApps, string sep)
        {
            // With sep ", ", access true, apps false and desktopApps null, this returns "Camera
            // access: allowed, Apps: blocked, Desktop apps (browsers): could not read".
            return label + " access: " + Word(access) + sep +
                "Apps: " + Word(apps) + sep +
                "Desktop apps (browsers): " + Word(desktopApps);
        }

        public static bool AnyBlocked(CameraSnapshot s)
        {
            return AnyBlocked(s.Access, s.Apps, s.DesktopApps);
        }

        public static bool AnyBlocked(bool? access, bool? apps, bool? desktopApps)
        {
            // Only an explicit false counts, so three unreadable doors (all null) give false.
            return access == false || apps == false || desktopApps == false;
        }
    }
}
