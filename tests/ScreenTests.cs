/*
 * Command-level tests run the program through Machine against the screen rows in displays.txt and
 * compare the text printed by "list" with the Initial table. Most tests first change state with
 * commands such as on, off, main, only, exam, normal and repair, sometimes after editing rows of
 * displays.txt. They then check the resulting layout, the printed messages, the exit codes and the
 * saved settings. The last four tests call DisplayManager.Find, DisplayManager.Match,
 * App.ExamScreen and App.Problems directly on hand-built Monitor lists and plans.
 */
using System.Collections.Generic;
using System.Linq;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Expected "list" output before any change: three screens on side by side, each starting
        /// where the previous one ends (0, 3840, 6400), and the BenQ connected but off, so it has
        /// no mode or position.
        /// </summary>
        const string Initial =
            "ON   DELL U2720Q        DELA0C4  DisplayPort  NVIDIA  3840x2160 @0,0 60Hz  [main]\n" +
            "ON   LG ULTRAGEAR       GSM5BBF  HDMI         NVIDIA  2560x1440 @3840,0 144Hz\n" +
            "ON   DENON-AVR          DON0030  HDMI         Intel   1920x1080 @6400,0 60Hz\n" +
            "off  BenQ GW2480        BNQ78E5  DVI          NVIDIA";

        /// <summary>
        /// Trims the whole output and the end of each line, so comparisons ignore column padding
        /// and a final newline.
        /// </summary>
        static string List(Machine m)
        {
            return string.Join("\n", m.Run("list").Trim().Split('\n').Select(l => l.TrimEnd()));
        }

        [Fact]
        public void NoCommandPrintsTheUsage()
        {
            using (new Machine())
            {
                int code;
                // With no arguments Main prints the usage text and returns 1, the exit code kept
                // apart from the 2 for an unknown screen and the 3 for a refused change.
                Assert.Contains("ProctorReady commands: list | on <screen>", Machine.Capture(() => Program.Main(new string[0]), out code));
                Assert.Equal(1, code);
            }
        }

        [Fact]
        public void ListShowsEveryConnectedScreen()
        {
            using (var m = new Machine())
            {
                Assert.Equal(Initial, List(m));
                // A screen turned to portrait shows its desktop upright.
                m.Edit("displays.txt", "DELL", l => l.Replace("3840 | 2160 | 60000/1000 | 1", "2160 | 3840 | 60000/1000 | 2"));
                // Only the start of the line is compared, because the rest of the row does not
                // matter here.
                Assert.StartsWith("ON   DELL U2720Q        DELA0C4  DisplayPort  NVIDIA  2160x3840 @0,0", List(m));
            }
        }

        [Fact]
        public void OnAddsTheScreenToTheRight()
        {
            using (var m = new Machine())
            {
                // "benq" matches the name in any letter case, as "del1" does in the Find test.
                Assert.Contains("Done.", m.Run("on", "benq"));
                // The new screen goes right after the rightmost one: the DENON starts at 6400 and
                // is 1920 wide, so 6400 + 1920 = 8320.
                Assert.Contains("ON   BenQ GW2480        BNQ78E5  DVI          NVIDIA  1920x1080 @8320,0 60Hz", List(m));
                int code;
                // A name that matches no screen prints this message and exits with 2.
                Assert.Contains("No connected screen matches 'nothing'", m.Run(out code, "on", "nothing"));
                Assert.Equal(2, code);
            }
        }

        [Fact]
        public void OffLeavesTheLayoutButNotTheLastScreen()
        {
            using (var m = new Machine())
            {
                m.Run("off", "LG");
                Assert.Contains("off  LG ULTRAGEAR", List(m));
                // Leaves the DELL as the only screen on, so the following off has nothing left to
                // keep running.
                m.Run("only", "DELL");
                int code;
                // The carriage returns are stripped so that the exact two-line message matches on
                // either line ending.
                Assert.Equal("At least one screen must stay on.\nFailed.\n", m.Run(out code, "off", "DELL").Replace("\r", ""));
                Assert.Equal(3, code);
            }
        }

        [Fact]
        public void MainMovesTheScreenToTheOriginAndKeepsTheOffsets()
        {
            using (var m = new Machine())
            {
                // Every screen is shifted by the same amount so that the LG lands at 0,0.
                m.Run("main", "ULTRAGEAR");
                string list = List(m);
                Assert.Contains("ON   LG ULTRAGEAR       GSM5BBF  HDMI         NVIDIA  2560x1440 @0,0 144Hz  [main]", list);
                // The LG was at 3840, so everything moves by -3840: the DELL goes from 0 to -3840
                // and the DENON from 6400 to 2560.
                Assert.Contains("3840x2160 @-3840,0 60Hz", list);
                Assert.Contains("1920x1080 @2560,0 60Hz", list);
            }
        }

        [Fact]
        public void OnlySwitchesEveryOtherScreenOff()
        {
            using (var m = new Machine())
            {
                m.Run("only", "BNQ78E5");
                string list = List(m);
                // The chosen screen ends up at 0,0 and becomes main, even though it was off
                // before.
                Assert.StartsWith("ON   BenQ GW2480        BNQ78E5  DVI          NVIDIA  1920x1080 @0,0 60Hz  [main]", list);
                // Exactly one line starts with "ON"; the lowercase "off" lines are not counted.
                Assert.Equal(1, list.Split('\n').Count(l => l.StartsWith("ON")));
            }
        }

        [Fact]
        public void ExamKeepsTheLayoutAndSendsStandbyToTheOtherScreens()
        {
            using (var m = new Machine())
            {
                // With no screen named, exam picks the DELL.
                Assert.Contains("Exam mode: only DELL U2720Q is on.", m.Run("exam"));
                Assert.StartsWith("ON   DELL U2720Q", List(m));
                Assert.Equal(1, List(m).Split('\n').Count(l => l.StartsWith("ON")));
                // The exam state is stored in the settings file as well as in Settings.Current.
                Assert.Contains("\"InExam\":true", Machine.SettingsFile());
                // The plans recorded before the exam hold the three screens that were on in
                // Initial.
                Assert.Equal(3, Settings.Current.BeforeExam.Count(p => p.Enabled));
                // The LG answers DDC/CI and goes to standby; the receiver does not answer it.
                string displays = m.Read("displays.txt");
                Assert.Contains("LG ULTRAGEAR | 6D1E | 5BBF | 5 | yes | no | - | 3840 | 0 | 2560 | 1440 | 143981/1000 | 1 | yes | yes", displays);
                // Only the DENON row is searched, and its last two fields must still be "no".
                Assert.Contains("| no | no\n", displays.Substring(displays.IndexOf("DENON-AVR |")));
            }
        }

        [Fact]
        public void NormalBringsBackTheLayoutFromBeforeTheExam()
        {
            using (var m = new Machine())
            {
                // The BenQ as a second screen of the LG's model keeps its own place.
                m.Edit("displays.txt", "BenQ", l => l.Replace("D109 | 78E5", "6D1E | 5BBF"));
                m.Run("on", "BenQ");
                m.Run("main", "LG");
                string before = List(m);
                m.Run("exam", "DELL");
                Assert.Contains("Back to your normal setup.", m.Run("normal"));
                // The whole list after normal must equal the list taken before the exam, with
                // positions and the main screen unchanged.
                Assert.Equal(before, List(m));
                Assert.False(Settings.Current.InExam);
            }
        }

        [Fact]
        public void RepairBringsBackAScreenSwitchedOffBehindTheProgramsBack()
        {
            using (var m = new Machine())
            {
                m.Run("save-normal");
                // The LG row is changed directly in displays.txt, without any command, after the
                // layout was saved.
                m.Set("displays.txt", "LG ULTRAGEAR", 10, "no");
                Assert.Contains("Repaired: LG ULTRAGEAR is connected but switched off in Windows.", m.Run("repair"));
                // The repair restores the full Initial layout, not only the LG's on state.
                Assert.Equal(Initial, List(m));
                // A second repair finds nothing to do.
                Assert.Contains("Screens are fine.", m.Run("repair"));
                // A second screen of the LG's model, connected after the save, is left on.
                m.Edit("displays.txt", "BenQ", l => l.Replace("D109 | 78E5", "6D1E | 5BBF"));
                m.Set("displays.txt", "BenQ", 9, "no");
                // This save is made while the BenQ row is set to "no".
                m.Run("save-normal");
                m.Set("displays.txt", "BenQ", 9, "yes");
                m.Run("on", "BenQ");
                m.Run("off", "LG");
                m.Run("repair");
                // Only the BenQ's state is checked, and it must still be on.
                Assert.Contains("ON   BenQ GW2480        GSM5BBF", List(m));
            }
        }

        [Fact]
        public void RepairInExamModeSwitchesASecondScreenOffAgain()
        {
            using (var m = new Machine())
            {
                m.Run("exam", "LG");
                m.Run("on", "DELL");
                // Turning the DELL on during an exam breaks the one-screen rule, and repair
                // reports the count it found.
                Assert.Contains("Repaired: 2 screens are on, exam mode allows one.", m.Run("repair"));
                // The exam screen stays main at 0,0, and the next row, the DELL, is switched off
                // again.
                Assert.StartsWith("ON   LG ULTRAGEAR       GSM5BBF  HDMI         NVIDIA  2560x1440 @0,0 144Hz  [main]\noff", List(m));
                Assert.Contains("Exam layout is fine.", m.Run("repair"));
            }
        }

        /// <summary>
        /// Builds a Monitor by hand for the tests that call the lookup methods directly.
        /// </summary>
        static Monitor Screen(string key, string edid, string name, bool active = true, bool primary = false)
        {
            return new Monitor { Key = key, EdidId = edid, Name = name, Active = active, Primary = primary };
        }

        [Fact]
        public void FindTriesTheKeyThenTheModelThenTheName()
        {
            var byName = Screen("k1", "AAA0001", "DEL1 monitor");
            var byModel = Screen("k2", "DEL1", "Other");
            var byKey = Screen("DEL1", "BBB0002", "Third");
            var all = new List<Monitor> { byName, byModel, byKey };
            // "del1" finds the screen whose key is "DEL1", so key matching ignores letter case.
            Assert.Same(byKey, DisplayManager.Find(all, "del1"));
            all.Remove(byKey);
            // Once the key match is removed, the model match wins over byName, even though
            // byName's name also contains "DEL1".
            Assert.Same(byModel, DisplayManager.Find(all, "DEL1"));
            Assert.Same(byName, DisplayManager.Find(all, "monitor"));
            // An empty search text matches nothing, not every screen.
            Assert.Null(DisplayManager.Find(all, ""));
        }

        [Fact]
        public void MatchRefusesTwoScreensOfOneModel()
        {
            var plan = new MonitorPlan { Key = "gone", EdidId = "DELA0C4" };
            var one = Screen("a", "DELA0C4", "DELL");
            // When the planned key is not connected, the plan falls back to the screen with the
            // same EdidId.
            Assert.Same(one, DisplayManager.Match(new List<Monitor> { one }, plan));
            // Two connected screens of that model make the match ambiguous, so Match returns null
            // instead of guessing.
            Assert.Null(DisplayManager.Match(new List<Monitor> { one, Screen("b", "DELA0C4", "DELL") }, plan));
        }

        [Fact]
        public void ExamScreenSkipsReceivers()
        {
            using (new Machine())
            {
                var receiver = Screen("r", "DON0030", "DENON-AVR", true, true);
                var dell = Screen("d", "DELA0C4", "DELL U2720Q");
                // The receiver is skipped even though it is the primary screen.
                Assert.Same(dell, App.ExamScreen(new List<Monitor> { receiver, dell }));
                // When only a receiver is connected there is no exam screen.
                Assert.Null(App.ExamScreen(new List<Monitor> { receiver }));
            }
        }

        [Fact]
        public void ProblemsFollowTheNormalSetupOrExamMode()
        {
            using (new Machine())
            {
                var dell = Screen("d", "DELA0C4", "DELL U2720Q", false);
                var lg = Screen("l", "GSM5BBF", "LG ULTRAGEAR", true, true);
                var all = new List<Monitor> { dell, lg };
                // With the default settings, a connected screen that is off in Windows is
                // reported.
                Assert.Equal(new[] { "DELL U2720Q is connected but switched off in Windows" }, App.Problems(all));
                Settings.Current.Normal = new List<MonitorPlan> {
                    new MonitorPlan { Key = "d", EdidId = "DELA0C4", Enabled = false },
                    new MonitorPlan { Key = "l", EdidId = "GSM5BBF", Enabled = true },
                    new MonitorPlan { Key = "x", EdidId = "XXX0000", Enabled = true, Primary = true } };
                // Once the saved normal setup has the DELL disabled, its off state is not a
                // problem, and the plan "x", whose screen is not connected, adds no entry.
                Assert.Empty(App.Problems(all));
                Settings.Current.Normal[0].Enabled = true;
                Settings.Current.Normal[0].Primary = true;
                dell.Active = true;
                // Only the main-screen rule is reported here: the DELL is now on as planned, but
                // the LG is still primary.
                Assert.Equal(new[] { "DELL U2720Q should be the main screen" }, App.Problems(all));
                Settings.Current.InExam = true;
                Settings.Current.ExamScreenKey = "l";
                // In exam mode the normal plan is no longer checked; the only problem reported is
                // the two active screens.
                Assert.Equal(new[] { "2 screens are on, exam mode allows one" }, App.Problems(all));
                lg.Active = false;
                // With the LG off, no screen is on, and the result is the missing exam screen, not
                // a count.
                Assert.Equal(new[] { "LG ULTRAGEAR (exam screen) is off" }, App.Problems(all));
            }
        }
    }
}
