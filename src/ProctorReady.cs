/*
 * Runs a console tool that sets up a PC's screens and devices for an exam and reports their state.
 * Program.Main sends a --scratch-window switch to a bare form and every other argument list to
 * Cli.Run. Cli.Run normalizes the command, reads the display list once and hands it to the
 * display, exam-mode and status commands. Monitor holds a display's live state and MonitorPlan one
 * saved layout entry. Settings lazily loads one shared instance from a JSON file and writes it
 * back on Save, and its failures go to Log, which never throws. Exit codes are 0 for success, 1
 * for usage or a failed close test, 2 for an unmatched screen and 3 for a failed action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ProctorReady
{
    /// <summary>
    /// One connected display as read from the system, with its identity, position, size, rotation
    /// and refresh rate; AdapterLuid and TargetId are internal and stay out of anything printed
    /// here.
    /// </summary>
    public class Monitor
    {
        public string Key;
        public string EdidId;
        public string Name;
        public string Connection;
        public string Adapter;
        public string GdiName;
        public bool Active;
        public bool Primary;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public uint Rotation;
        public double RefreshHz;
        internal Native.LUID AdapterLuid;
        internal uint TargetId;

        public string Label
        {
            // A null or empty Name falls back to EdidId, so every display has something to print
            // even when it reports no name.
            get { return !string.IsNullOrEmpty(Name) ? Name : EdidId; }
        }

        public bool IsReceiver
        {
            get
            {
                // A null Name becomes an empty string, so a nameless display is never taken as a
                // receiver.
                string n = (Name ?? "").ToUpperInvariant();
                // The name is upper-cased first, so matching ignores case; some words count
                // anywhere in the name, others only at its start.
                return n.Contains("AVR") || n.Contains("RECEIVER") || n.StartsWith("DENON") || n.StartsWith("YAMAHA")
                    || n.StartsWith("ONKYO") || n.StartsWith("MARANTZ") || n.Contains("SOUNDBAR") || n.StartsWith("SONY AVAMP");
            }
        }

        /// <summary>
        /// Returns Label, so string joins and list controls show the same text the list command
        /// prints.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// A saved layout entry: only on/off, main, position and rotation are kept, with no size or
    /// refresh rate.
    /// </summary>
    public class MonitorPlan
    {
        public string Key;
        public string EdidId;
        public string Name;
        public bool Enabled;
        public bool Primary;
        public int X;
        public int Y;
        public uint Rotation;
    }

    public static class Cli
    {
        /// <summary>
        /// args[0] must exist; Main passes a single empty string when there are no arguments, so
        /// this never indexes an empty array.
        /// </summary>
        public static int Run(string[] args)
        {
            // Any mix of leading dashes and slashes is stripped and case is ignored, so --LIST,
            // /list and -list all select list.
            string cmd = args[0].TrimStart('-', '/').ToLowerInvariant();
            // Everything after the command is joined with spaces, so a screen name containing
            // spaces need not be quoted; with no extra words arg is null.
            string arg = args.Length > 1 ? string.Join(" ", args.Skip(1)) : null;
            // The display list is read once, before the switch, even for commands that never use
            // it.
            var all = DisplayManager.List();

            switch (cmd)
            {
                case "list":
                    foreach (var m in all)
                        Console.WriteLine("{0,-4} {1,-18} {2,-8} {3,-12} {4,-7} {5}{6}",
                            m.Active ? "ON" : "off", m.Label, m.EdidId, m.Connection, m.Adapter,
                            m.Active ? m.Width + "x" + m.Height + " @" + m.X + "," + m.Y + " " + m.RefreshHz + "Hz" : "",
                            m.Primary ? "  [main]" : "");
                    return 0;

                // Turning a screen on passes every currently active key plus the target; if the
                // target is already on, its key appears twice in that list.
                case "on": { var t = Need(all, arg); if (t == null) return 2; return Done(DisplayManager.SetActive(
                    all.Where(x => x.Active).Select(x => x.Key).Concat(new[] { t.Key }).ToList())); }
                // Turning a screen off keeps every other active screen; switching off the only
                // active one passes an empty list.
                case "off": { var t = Need(all, arg); if (t == null) return 2; return Done(DisplayManager.SetActive(
                    all.Where(x => x.Active && x.Key != t.Key).Select(x => x.Key).ToList())); }
                case "main": { var t = Need(all, arg); if (t == null) return 2; return Done(DisplayManager.MakePrimary(t.Key)); }
                case "only": { var t = Need(all, arg); if (t == null) return 2; return Done(DisplayManager.OnlyThis(t.Key)); }

                // arg may be null here, since the usage text marks the screen as optional for
                // exam.
                case "exam":  return Done(App.EnterExam(arg));
                case "normal": return Done(App.LeaveExam());
                case "repair": return Done(App.Repair(true));
                // Prints success without checking any result.
                case "save-normal": App.SaveNormal(); Console.WriteLine("Saved the current layout as your normal setup."); return 0;

                case "check":
                    // Runs every check with a null argument and prints state, title and detail on
                    // one line each.
                    foreach (var c in Checks.RunAll(null))
                        Console.WriteLine("{0,-5} {1}: {2}", c.State.ToString().ToUpperInvariant(), c.Title, c.Detail);
                    return 0;

                case "camera":
                {
                    var s = Camera.Read();
                    if (s.CamerasFailed) Console.WriteLine("Cameras: could not read");
                    else if (s.Cameras.Count == 0) Console.WriteLine("No camera found");
                    // A null camera list is replaced by an empty one so the loop still runs after
                    // a failed read.
                    foreach (var c in s.Cameras ?? new List<CameraDevice>())
                        Console.WriteLine("{0,-9} {1}{2}{3}",
                            c.State + (c.State == CameraState.Error ? " " + c.ErrorCode : ""),
                            c.Name, c.BrowserDefault ? "  [browser default]" : "", c.Virtual ? "  [virtual]" : "");
                    if (s.BrowserPickFailed) Console.WriteLine("Browser default: could not read");
                    Console.WriteLine("Camera apps: " + (s.ManagerAppsFailed
                        ? "could not read" : s.ManagerApps.Count == 0
                        ? "none running" : string.Join(", ", s.ManagerApps)));
                    Console.WriteLine("Permission: " + Camera.PermissionText(s, ", "));
                    Console.WriteLine("In use now: " + (s.InUseFailed
                        ? "could not read" : s.InUse.Count == 0 ? "no app" : string.Join(", ", s.InUse)));
                    return 0;
                }

                case "sound":
                {
                    var s = Audio.Read();
                    // No microphone found is printed when none is Active, yet the loop below still
                    // lists the inactive ones.
                    if (s.MicrophonesFailed) Console.WriteLine("Microphones: could not read");
                    else if (!s.Microphones.Any(x => x.State == MicrophoneState.Active))
                        Console.WriteLine("No microphone found");
                    foreach (var m in s.Microphones)
                        Console.WriteLine("{0,-9} {1}{2}{3}",
                            m.State, m.Name, m.IsDefault ? "  [default]" : "", m.Headset ? "  [headset]" : "");
                    Console.WriteLine("Microphone: " + (s.DefaultMicrophone == null
                        ? "no default microphone" : s.DefaultMicrophone.Name + ", " + VolumeText(s.MicrophoneVolume)));
                    Console.WriteLine("Permission: " + Audio.PermissionText(s, ", "));
                    Console.WriteLine("Output: " + (s.DefaultOutput == null
                        ? "no default sound output" : s.DefaultOutput.Name + ", " + VolumeText(s.OutputVolume)));
                    // Headsets come from both active outputs and active microphones, so one
                    // headset can be named twice, once for each role.
                    var headsets = s.Outputs.Where(o => o.Active && o.Headset).Select(o => o.Name)
                        .Concat(s.Microphones.Where(x => x.State == MicrophoneState.Active && x.Headset).Select(x => x.Name)).ToList();
                    Console.WriteLine("Headsets: " + (headsets.Count == 0 ? "none" : string.Join(", ", headsets)));
                    return 0;
                }

                case "network":
                {
                    var s = Network.Read();
                    if (s.Failed) Console.WriteLine("Connections: could not read");
                    else if (s.Connections.Count == 0) Console.WriteLine("No active connection");
                    foreach (var c in s.Connections)
                        Console.WriteLine("{0,-6} {1} ({2}), {3}", Network.KindText(c.Kind), c.Name, c.Description,
                            c.HasGateway ? "gateway " + c.Gateway : "no gateway");
                    var two = Network.Competing(s);
                    Console.WriteLine(two.Count > 1
                        ? "Two connections at once: " + string.Join(", ", two.Select(x => x.Name))
                        : "One connection");
                    var inet = Network.CurrentInterface();
                    Console.WriteLine("Internet goes through: " + (inet == null ? "could not read" : inet.Name));
                    return 0;
                }

                case "apps":
                {
                    var s = Apps.Read();
                    if (s.Failed) Console.WriteLine("Apps: could not read");
                    else if (s.Entries.Count == 0) Console.WriteLine("No apps to close");
                    foreach (var e in s.Entries)
                        Console.WriteLine("{0,-16} {1}{2}", e.Category, e.Label, e.HasWindow ? "" : "  [no window]");
                    var n = Apps.ReadNotifications();
                    Console.WriteLine("Notifications: " + OnOff(n.Notifications));
                    Console.WriteLine("Do not disturb: " + OnOff(n.DoNotDisturb));
                    return 0;
                }

                case "close-test":
                    return CloseTest();

                default:
                    // Also reached by the empty command Main passes when there are no arguments.
                    Console.WriteLine("ProctorReady commands: list | on <screen> | off <screen> | main <screen> | only <screen> | exam [screen] | normal | repair | save-normal | check | camera | sound | network | apps | close-test");
                    return 1;
            }
        }

        /// <summary>
        /// Looks the argument up among the displays; on no match it prints a hint, and every caller
        /// then returns 2.
        /// </summary>
        static Monitor Need(List<Monitor> all, string arg)
        {
            var m = DisplayManager.Find(all, arg);
            if (m == null) Console.WriteLine("No connected screen matches '" + arg + "'. Try: proctorready list");
            return m;
        }

        /// <summary>
        /// A null level means the volume could not be read, which is different from 0 %.
        /// </summary>
        static string VolumeText(VolumeLevel v)
        {
            return v == null ? "volume could not be read" : "volume " + v.Percent + " %, " + (v.Muted ? "muted" : "not muted");
        }

        /// <summary>
        /// Three states: null for could not read, else on or off.
        /// </summary>
        static string OnOff(bool? on)
        {
            return on == null ? "could not read" : (on.Value ? "on" : "off");
        }

        // Proves that closing apps behaves: opens a harmless window, asks it to close,
        // and checks the window agreed. Only ever touches the window it started.
        static int CloseTest()
        {
            Process child = null;
            try
            {
                // Starts this same executable with the scratch switch; UseShellExecute is false so
                // child is the started process itself.
                var psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--scratch-window")
                {
                    UseShellExecute = false
                };
                child = Process.Start(psi);
                // Polls every 100 ms for up to 10 seconds; Refresh is needed because Process
                // caches MainWindowHandle between reads.
                var deadline = DateTime.Now.AddSeconds(10);
                while (child.MainWindowHandle == IntPtr.Zero && !child.HasExited && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                    child.Refresh();
                }
                if (child.HasExited) return Fail(child, "the scratch window ended before it was asked to close.");
                if (child.MainWindowHandle == IntPtr.Zero) return Fail(child, "the scratch window did not appear within 10 seconds.");

                // Wraps only the started child as the single entry, so the dialog can reach no
                // other window.
                var one = new List<RunningApp> { Apps.EntryFor(child, "ProctorReady close test", "Other") };

                // Cancel must leave the window alone.
                if (ConfirmCloseDialog.Run(null, one, true, false) != -1)
                    return Fail(child, "Cancel on the confirm step asked the window to close.");
                // Waits 1.5 seconds so a close request that takes effect late is still caught
                // before Cancel is declared good.
                Thread.Sleep(1500);
                if (child.HasExited) return Fail(child, "the scratch window closed although Cancel was pressed.");
                Console.WriteLine("Cancel: the scratch window stayed open.");

                // The confirmed run must report exactly one window asked; any other count fails.
                int asked = ConfirmCloseDialog.Run(null, one, true, true);
                if (asked != 1) return Fail(child, "asked " + asked + " window(s) to close instead of 1.");
                if (!child.WaitForExit(10000))
                    return Fail(child, "the scratch window was still open 10 seconds after it was asked to close.");

                Console.WriteLine("PASS: the scratch window closed when asked.");
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception also goes through Fail, so the scratch window is killed rather
                // than left open.
                return Fail(child, ex.Message);
            }
            finally
            {
                // Disposes the handle on every path, including after Fail has killed the child.
                if (child != null) child.Dispose();
            }
        }

        /// <summary>
        /// Prints the reason, kills the child if it is still running, and reports a failed kill
        /// instead of throwing; always returns 1.
        /// </summary>
        static int Fail(Process child, string reason)
        {
            Console.WriteLine("FAIL: " + reason);
            try { if (child != null && !child.HasExited) child.Kill(); }
            catch (Exception ex) { Console.WriteLine("Could not end the scratch window: " + ex.Message); }
            return 1;
        }

        static int Done(bool ok)
        {
            // exam, normal and repair say what they did in App.LastMessage; it is printed once.
            if (!string.IsNullOrEmpty(App.LastMessage)) Console.WriteLine(App.LastMessage);
            App.LastMessage = "";
            // LastError is printed here but not cleared, unlike LastMessage.
            if (!string.IsNullOrEmpty(DisplayManager.LastError)) Console.WriteLine(DisplayManager.LastError);
            Console.WriteLine(ok ? "Done." : "Failed.");
            return ok ? 0 : 3;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the form and dialogs this program
        /// shows.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The close test starts this same program with this switch and waits for its window,
            // so it is taken before Cli.Run, which would strip the dashes.
            if (args.Length > 0 && args[0] == "--scratch-window")
            {
                // Application.Run blocks until the form is closed; the title matches the label the
                // close test gives its entry.
                Application.Run(new Form { Text = "ProctorReady close test" });
                return 0;
            }
            // No command at all gets the usage, as an unknown one does.
            return Cli.Run(args.Length == 0 ? new[] { "" } : args);
        }
    }

    /// <summary>
    /// What the user chose, kept as JSON in %APPDATA%\ProctorReady\settings.json.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Starts empty so a fresh install has no normal layout until save-normal.
        /// </summary>
        public List<MonitorPlan> Normal = new List<MonitorPlan>();
        public string NormalAudioId;
        // The layout from just before exam mode; null outside it.
        public List<MonitorPlan> BeforeExam;
        public string ExamScreenKey;
        public bool InExam;
        // Nothing in the program switches this off; it can be set false in the file.
        public bool StandbyOthers = true;
        // An internet address the route is asked for. Nothing is sent to it.
        public string InternetAddress = "1.1.1.1";

        /// <summary>
        /// The one shared instance behind Current, filled on first access and not guarded for
        /// several threads.
        /// </summary>
        static Settings current;

        static string FilePath
        {
            // Kept in the roaming application data folder, while the log goes to the local one.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProctorReady", "settings.json"); }
        }

        public static Settings Current
        {
            get { return current ?? (current = Load()); }
        }

        // A missing or unreadable file gives the defaults.
        static Settings Load()
        {
            Settings s = null;
            try
            {
                // A file containing JSON null deserializes to null, which the check below turns
                // into the defaults.
                if (File.Exists(FilePath)) s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath));
            }
            catch (Exception e)
            {
                Log.Write("Settings unreadable, using the defaults: " + e.Message);
            }
            if (s == null) s = new Settings();
            // The file may omit Normal or set it to null; an empty list is put back so callers can
            // enumerate it without a null check.
            if (s.Normal == null) s.Normal = new List<MonitorPlan>();
            return s;
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller is not told whether the file was written.
        /// </summary>
        public void Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it is safe on
                // every save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // JavaScriptSerializer writes the public fields, so InExam, BeforeExam and the
                // exam screen key are stored along with the normal layout.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch (Exception e)
            {
                Log.Write("Settings not saved: " + e.Message);
            }
        }
    }

    public static class Log
    {
        /// <summary>
        /// Appends one timestamped line to %LOCALAPPDATA%\ProctorReady\ProctorReady.log. Never
        /// throws: a log that cannot be written must not stop the work it reports on.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                // The folder is created on every call, so the first write works even when it does
                // not exist yet.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProctorReady");
                Directory.CreateDirectory(dir);
                // Each message becomes one line, prefixed with the local time to the second and
                // two spaces.
                File.AppendAllText(Path.Combine(dir, "ProctorReady.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
