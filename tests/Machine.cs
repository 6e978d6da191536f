using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ProctorReady;
using Xunit;

// The stand-ins and the settings are one machine-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProctorReady.Tests
{
    /// <summary>
    /// A fresh simulated PC for each test: the sample from stubs/machine copied to a folder of the
    /// test's own, which the stand-ins read through STUBS_MACHINE, and the settings back to their
    /// defaults.
    /// </summary>
    public class Machine : IDisposable
    {
        public readonly string Folder;
        readonly List<Process> started = new List<Process>();

        public Machine()
        {
            string sample = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sample, "stubs", "machine"))) sample = Path.GetDirectoryName(sample);
            Folder = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string f in Directory.GetFiles(Path.Combine(sample, "stubs", "machine")))
                File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
            Environment.SetEnvironmentVariable("STUBS_MACHINE", Folder);
            var s = Settings.Current;
            s.Normal = new List<MonitorPlan>();
            s.NormalAudioId = null;
            s.BeforeExam = null;
            s.ExamScreenKey = null;
            s.InExam = false;
            s.StandbyOthers = true;
            App.LastMessage = "";
            // Mono's registry lives in the tests' own home; what a test set there goes.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
            DisplayManager.LastError = "";
        }

        /// <summary>What a run printed, with its exit code.</summary>
        public static string Capture(Func<int> run, out int code)
        {
            var was = Console.Out;
            var o = new StringWriter();
            Console.SetOut(o);
            try { code = run(); }
            finally { Console.SetOut(was); }
            return o.ToString();
        }

        /// <summary>Runs one command as the program does and returns what it printed.</summary>
        public string Run(out int code, params string[] args)
        {
            return Capture(() => Cli.Run(args), out code);
        }

        public string Run(params string[] args)
        {
            int code;
            string text = Run(out code, args);
            Assert.True(code == 0, text);
            return text;
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Folder, file));
        }

        /// <summary>Rewrites the lines of a machine file that hold the text.</summary>
        public void Edit(string file, string holding, Func<string, string> change)
        {
            string path = Path.Combine(Folder, file);
            File.WriteAllLines(path, File.ReadAllLines(path).Select(l => !l.StartsWith("#") && l.Contains(holding) ? change(l) : l));
        }

        /// <summary>Sets one '|' field of the line that holds the text.</summary>
        public void Set(string file, string holding, int field, string value)
        {
            Edit(file, holding, l => { var f = l.Split('|'); f[field] = " " + value + " "; return string.Join("|", f); });
        }

        /// <summary>Starts a harmless process under the given name: a copy of sleep.</summary>
        public void Start(string name)
        {
            string exe = Path.Combine(Folder, name);
            File.Copy("/bin/sleep", exe, true);
            new FileInfo(exe).Attributes = FileAttributes.Normal;
            Process.Start("chmod", "755 " + exe).WaitForExit();
            started.Add(Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false }));
        }

        /// <summary>One row of the check, as state, title and detail.</summary>
        public static string Row(string id)
        {
            var r = Checks.RunAll(new[] { id }).Single();
            return r.State + " " + r.Title + ": " + r.Detail;
        }

        /// <summary>The program's log so far, empty before its first line.</summary>
        public static string Log()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProctorReady", "ProctorReady.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        /// <summary>The settings file as the program last saved it.</summary>
        public static string SettingsFile()
        {
            return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProctorReady", "settings.json"));
        }

        public void Dispose()
        {
            foreach (var p in started) { try { p.Kill(); p.WaitForExit(); } catch { } }
        }
    }
}
