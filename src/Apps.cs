using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace ProctorReady
{
    /// <summary>
    /// One program the app knows what to do with.
    /// </summary>
    public class RunningApp
    {
        public string Label;
        public string Category;
        public List<AppProcess> Processes = new List<AppProcess>();
        public bool HasWindow;
    }

    /// <summary>
    /// One running process of a program the app knows about.
    /// </summary>
    public class AppProcess
    {
        public int Id;
        public string Name;

        /// <summary>
        /// When it started, or null when that could not be read. Used so a reused id is not
        /// mistaken for the program the user saw.
        /// </summary>
        public DateTime? Started;
    }

    /// <summary>
    /// What was found when the running programs were read.
    /// </summary>
    public class AppsSnapshot
    {
        public List<RunningApp> Entries = new List<RunningApp>();
        /// <summary>The list could not be read, so it is empty because of that and not because
        /// nothing is running.</summary>
        public bool Failed;
    }

    /// <summary>
    /// What the system says about notifications. Each value is null when it could not be read.
    /// </summary>
    public class NotificationState
    {
        public bool? Notifications;
        public bool? DoNotDisturb;
    }

    /// <summary>
    /// Finds and quiets programs that do not belong in an exam.
    /// </summary>
    public static class Apps
    {
        public static readonly string[] Categories = {
            "Chat", "Remote control", "Screen recording", "Overlay", "Cloud sync", "Other"
        };

        // Section first, then pairs of exe name (without .exe) -> readable name.
        static readonly string[][] Table = {
            new[] { "Chat", "discord","Discord", "ms-teams","Teams", "teams","Teams", "slack","Slack",
                    "zoom","Zoom", "skype","Skype", "whatsapp","WhatsApp", "whatsapp.root","WhatsApp",
                    "telegram","Telegram", "signal","Signal", "phoneexperiencehost","Phone Link" },
            new[] { "Remote control", "teamviewer","TeamViewer", "anydesk","AnyDesk",
                    "parsecd","Parsec", "rustdesk","RustDesk", "remoting_host","Chrome Remote Desktop",
                    "tvnserver","VNC", "winvnc","VNC", "spacedesk","spacedesk",
                    "spacedeskservice","spacedesk", "duet","Duet Display" },
            new[] { "Screen recording", "obs64","OBS", "obs32","OBS", "streamlabs obs","Streamlabs",
                    "sharex","ShareX", "snagit32","Snagit", "bdcam","Bandicam" },
            new[] { "Overlay", "nvidia overlay","NVIDIA Overlay", "gamebar","Xbox Game Bar",
                    "gameoverlayui","Steam overlay", "rtss","RivaTuner", "overwolf","Overwolf" },
            new[] { "Cloud sync", "onedrive","OneDrive", "dropbox","Dropbox",
                    "googledrivefs","Google Drive", "iclouddrive","iCloud Drive",
                    "megasync","MEGA", "pcloud","pCloud", "nextcloud","Nextcloud",
                    "hidrive.app","HiDrive", "hidrive.sync","HiDrive", "hidrive ui","HiDrive" },
            new[] { "Other", "steam","Steam", "epicgameslauncher","Epic Games",
                    "battle.net","Battle.net", "spotify","Spotify", "tidal","TIDAL",
                    "chatgpt","ChatGPT", "claude","Claude", "copilot","Copilot",
                    "grammarly.desktop","Grammarly", "deepl","DeepL" }
        };

        static readonly Dictionary<string, Tuple<string, string>> Known = BuildKnown();

        // Never listed, whatever the table above says: this app itself and the browsers.
        static readonly string[] Never = { "proctorready", "chrome", "msedge", "firefox", "msedgewebview2" };

        static Dictionary<string, Tuple<string, string>> BuildKnown()
        {
            Dictionary<string, Tuple<string, string>> map = new Dictionary<string, Tuple<string, string>>();
            foreach (string[] row in Table)
                for (int i = 1; i + 1 < row.Length; i += 2)
                    map[row[i]] = Tuple.Create(row[i + 1], row[0]);
            return map;
        }

        public static AppsSnapshot Read()
        {
            AppsSnapshot snap = new AppsSnapshot();
            try
            {
                int self;
                // The current process's own id is skipped, so this app never asks itself to close.
                using (Process me = Process.GetCurrentProcess()) self = me.Id;
                Dictionary<string, RunningApp> found = new Dictionary<string, RunningApp>();
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        string key = p.ProcessName.ToLowerInvariant();
                        // Names are lowered before lookup, so the keys in Table and Never must be
                        // lowercase to ever match.
                        if (p.Id == self || Never.Contains(key)) continue;

                        Tuple<string, string> spec;
                        if (!Known.TryGetValue(key, out spec)) continue;
                        AppProcess child = Describe(p);
                        bool window = p.MainWindowHandle != IntPtr.Zero;
                        RunningApp entry;
                        // Entries are keyed by the readable name, so different exe names with the
                        // same label end up in one entry. For example, "teams" and "ms-teams" both
                        // become one "Teams" entry holding both processes.
                        if (!found.TryGetValue(spec.Item1, out entry))
                        {
                            entry = new RunningApp { Label = spec.Item1, Category = spec.Item2 };
                            found[spec.Item1] = entry;
                        }
                        entry.Processes.Add(child);
                        if (window) entry.HasWindow = true;
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                // Entries are sorted by the position of their category in Categories, then by
                // label. A category not in that array gets index -1 and sorts first.
                snap.Entries = found.Values.OrderBy(e => Array.IndexOf(Categories, e.Category))
                                    .ThenBy(e => e.Label, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception e)
            {
                snap.Failed = true;
                // On failure, any entries gathered so far are dropped, so callers see an empty
                // list together with Failed set.
                snap.Entries.Clear();
                Log.Write("Running apps unreadable: " + e.Message);
            }
            return snap;
        }

        /// <summary>
        /// A list entry for a program that just came back, so it can be offered to be closed too.
        /// </summary>
        public static RunningApp EntryFor(Process p, string label, string category)
        {
            RunningApp entry = new RunningApp { Label = label, Category = category };
            entry.Processes.Add(Describe(p));
            entry.HasWindow = p.MainWindowHandle != IntPtr.Zero;
            return entry;
        }

        static AppProcess Describe(Process p)
        {
            AppProcess child = new AppProcess { Id = p.Id, Name = p.ProcessName };
            try { child.Started = p.StartTime; }
            catch { }
            return child;
        }

        /// <summary>
        /// Ask the program to close itself. Returns how many of its windows were asked, 0 when
        /// none of its processes is still the one the list was made from.
        /// </summary>
        public static int AskToClose(RunningApp entry)
        {
            int asked = 0;
            foreach (AppProcess child in entry.Processes)
            {
                try
                {
                    // GetProcessById throws when the id is gone. The catch below swallows that, so
                    // a process that already exited adds nothing to the count.
                    using (Process p = Process.GetProcessById(child.Id))
                    {
                        // Windows reuses ids, so it has to be checked that this id is still the
                        // program that was seen and not something that took its place.
                        if (!string.Equals(p.ProcessName, child.Name, StringComparison.OrdinalIgnoreCase)) continue;
                        if (child.Started != null)
                        {
                            DateTime started;
                            try { started = p.StartTime; }
                            catch { continue; }
                            // A process that reused the id has a different start time, so a match
                            // here means it is still the process that was listed. When the start
                            // time could not be read at listing time, only the name is compared.
                            if (started != child.Started.Value) continue;
                        }
                        // This only posts a close request to the main window. A process without a
                        // window, or one whose request fails, is not counted, so the total can be
                        // 0 while the program keeps running.
                        if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow()) asked++;
                    }
                }
                catch { }
            }
            Log.Write("Asked " + entry.Label + " to close (" + asked + " window(s)).");
            return asked;
        }

        /// <summary>
        /// Ask every listed program to close, returns how many windows were asked in total.
        /// </summary>
        public static int Quiet(IEnumerable<RunningApp> entries)
        {
            int total = 0;
            foreach (RunningApp entry in entries) total += AskToClose(entry);
            return total;
        }

        // State name that holds whether do not disturb is on.
        const ulong QuietHoursState = 973628810547108981UL;

        // Last error logged, so the same one is not written again and again.
        static string lastDndError;

        /// <summary>
        /// What the system says about notifications. Each one comes back null when the setting
        /// could not be read on this build of Windows.
        /// </summary>
        public static NotificationState ReadNotifications()
        {
            NotificationState state = new NotificationState();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                    state.Notifications = key == null || Convert.ToInt32(key.GetValue("ToastEnabled", 1)) != 0;
            }
            catch (Exception e)
            {
                Log.Write("Notification setting unreadable: " + e.Message);
            }
            state.DoNotDisturb = ReadDoNotDisturb();
            return state;
        }

        static bool? ReadDoNotDisturb()
        {
            try
            {
                ulong name = QuietHoursState;
                uint changeStamp;
                uint size = 8;
                byte[] data = new byte[8];
                // The buffer holds eight bytes and size goes in as 8, so the call can report back
                // how many bytes the state really has; anything under four cannot be read as the
                // Int32 below.
                int status = Native.NtQueryWnfStateData(ref name, IntPtr.Zero, IntPtr.Zero, out changeStamp, data, ref size);
                if (status != 0)
                {
                    DndError("NtQueryWnfStateData status 0x" + status.ToString("X8"));
                    return null;
                }
                if (size < 4)
                {
                    DndError("the state holds " + size + " byte(s)");
                    return null;
                }
                // A successful read clears the remembered error, so the same failure is logged
                // again if it comes back later.
                lastDndError = null;
                return BitConverter.ToInt32(data, 0) != 0;
            }
            catch (Exception e)
            {
                DndError(e.Message);
                return null;
            }
        }

        static void DndError(string message)
        {
            // The same message is logged only once in a row. This keeps a frequently polled read
            // from filling the log.
            if (message == lastDndError) return;
            lastDndError = message;
            Log.Write("Do not disturb unreadable: " + message);
        }
    }
}
