using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ProctorReady
{
    public static class App
    {
        /// <summary>
        /// Holds the message from the most recent action, which is replaced on every call.
        /// </summary>
        public static string LastMessage = "";

        static Settings S { get { return Settings.Current; } }

        /// <summary>
        /// Capture the current layout as "normal" and persist it.
        /// </summary>
        public static void SaveNormal()
        {
            S.Normal = DisplayManager.Snapshot();
            string audio = Audio.DefaultId();
            // A null audio id keeps the previously saved output.
            if (audio != null) S.NormalAudioId = audio;
            S.Save();
            Log.Write("Saved normal setup: " + string.Join(", ", S.Normal.Where(p => p.Enabled).Select(p => p.Name + (p.Primary ? " (main)" : ""))));
        }

        /// <summary>
        /// The screen that should stay on during an exam: the one the user picked, otherwise the
        /// main screen, otherwise any active screen.
        /// </summary>
        public static Monitor ExamScreen(List<Monitor> all)
        {
            // A saved key that no longer matches any current screen falls through to the saved
            // plan. That plan is matched by its own details, so a screen whose key changed can
            // still be found.
            Monitor chosen = string.IsNullOrEmpty(S.ExamScreenKey) ? null : all.FirstOrDefault(x => x.Key == S.ExamScreenKey);
            if (chosen == null && !string.IsNullOrEmpty(S.ExamScreenKey))
            {
                MonitorPlan plan = S.Normal.FirstOrDefault(p => p.Key == S.ExamScreenKey);
                if (plan != null) chosen = DisplayManager.Match(all, plan);
            }
            // Receivers are never picked as the fallback. The main screen comes first, then any
            // active screen. Null comes back only when neither exists.
            if (chosen == null) chosen = all.FirstOrDefault(x => x.Primary && !x.IsReceiver);
            if (chosen == null) chosen = all.FirstOrDefault(x => x.Active && !x.IsReceiver);
            return chosen;
        }

        /// <summary>
        /// Switch to exam mode: only the chosen screen stays on.
        /// </summary>
        public static bool EnterExam(string screen)
        {
            List<Monitor> all = DisplayManager.List();
            Monitor keep = screen != null ? DisplayManager.Find(all, screen) : ExamScreen(all);
            if (keep == null)
            {
                DisplayManager.LastError = "No screen to keep on. Pick your exam screen first.";
                return false;
            }

            // The layout is captured only when exam mode is first entered. Calling this again
            // while in exam mode keeps the original layout instead of overwriting it with the
            // one-screen layout.
            if (!S.InExam)
            {
                S.BeforeExam = DisplayManager.Snapshot();
                // If no normal layout was ever saved, the layout from before the exam becomes the
                // normal one. The audio id is also filled in only when it is still empty.
                if (S.Normal.Count == 0) S.Normal = S.BeforeExam;
                string audio = Audio.DefaultId();
                if (audio != null && string.IsNullOrEmpty(S.NormalAudioId)) S.NormalAudioId = audio;
            }
            S.ExamScreenKey = keep.Key;

            int sent = 0;
            // Standby goes out only while the kept screen is active. Otherwise every screen could
            // end up dark.
            if (S.StandbyOthers && keep.Active)
            {
                sent = DisplayManager.StandbyOthers(keep.GdiName);
                Log.Write("Sent standby to " + sent + " other screen(s) over DDC/CI.");
            }

            bool ok = DisplayManager.OnlyThis(keep.Key);
            if (ok)
            {
                S.InExam = true;
                LastMessage = "Exam mode: only " + keep.Label + " is on.";
            }
            else
            {
                LastMessage = "Exam mode failed: " + DisplayManager.LastError;
            }
            // Saved even when switching fails, because the exam screen key and the pre-exam layout
            // were already updated above.
            S.Save();
            Log.Write(LastMessage);
            return ok;
        }

        /// <summary>
        /// Go back to the layout the user works with normally.
        /// </summary>
        public static bool LeaveExam()
        {
            // If the normal layout was never captured, fall back to switching everything on.
            bool ok;
            // The layout from just before the exam takes priority over the normal one. With
            // neither available, every listed screen is switched on.
            List<MonitorPlan> target = S.BeforeExam != null && S.BeforeExam.Count > 0 ? S.BeforeExam : S.Normal;
            if (target.Count == 0) ok = DisplayManager.SetActive(DisplayManager.List().Select(m => m.Key).ToList());
            else ok = DisplayManager.ApplyPlan(target);

            if (ok)
            {
                S.InExam = false;
                // Cleared only on success, so a failed restore can be retried with the same
                // layout.
                S.BeforeExam = null;
                LastMessage = "Back to your normal setup.";
                // Allows up to 8 seconds for the output to come back after the display change.
                RestoreAudio(8);
            }
            else LastMessage = "Could not restore all screens: " + DisplayManager.LastError;
            S.Save();
            Log.Write(LastMessage);
            return ok;
        }

        /// <summary>
        /// Put sound back on the normal output. Waits a moment because the output can disappear
        /// for a few seconds right after a display switch.
        /// </summary>
        public static bool RestoreAudio(int waitSeconds)
        {
            // With no saved output, there is nothing to restore, and this counts as success.
            if (string.IsNullOrEmpty(S.NormalAudioId)) return true;
            // The loop runs waitSeconds + 1 times and sleeps between tries but not after the last
            // one. With 0 it checks once and does not wait; with 8 it waits up to 8 seconds.
            for (int i = 0; i <= waitSeconds; i++)
            {
                AudioOutput target = Audio.Outputs().FirstOrDefault(x => x.Id == S.NormalAudioId);
                if (target != null && target.Active)
                {
                    if (target.IsDefault) return true;
                    bool ok = Audio.SetDefault(target.Id);
                    Log.Write(ok ? "Sound back on " + target.Name + "." : "Could not switch sound to " + target.Name + ".");
                    return ok;
                }
                if (i < waitSeconds) Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>
        /// Things that do not match what the user chose as normal.
        /// </summary>
        public static List<string> Problems(List<Monitor> all)
        {
            List<string> notes = new List<string>();
            if (S.InExam)
            {
                Monitor keep = ExamScreen(all);
                // In exam mode, the only checks are that the exam screen is on and that it is the
                // only screen on. The normal layout is ignored.
                int onCount = all.Count(m => m.Active);
                if (keep != null && !keep.Active) notes.Add(keep.Label + " (exam screen) is off");
                if (onCount > 1) notes.Add(onCount + " screens are on, exam mode allows one");
                return notes;
            }

            if (S.Normal.Count == 0)
            {
                foreach (Monitor m in all.Where(x => !x.Active)) notes.Add(m.Label + " is connected but switched off in Windows");
                return notes;
            }

            foreach (MonitorPlan plan in S.Normal.Where(p => p.Enabled))
            {
                Monitor match = DisplayManager.Match(all, plan);
                // Screens from the normal layout that are not connected now are not reported.
                if (match == null) continue;
                if (!match.Active) notes.Add(match.Label + " is connected but switched off in Windows");
                else if (plan.Primary && !match.Primary) notes.Add(match.Label + " should be the main screen");
            }
            return notes;
        }

        /// <summary>
        /// Bring the display layout back in line with what the user chose.
        /// </summary>
        public static bool Repair(bool includeAudio)
        {
            List<Monitor> all = DisplayManager.List();
            List<string> notes = Problems(all);
            bool ok = true;
            if (notes.Count > 0)
            {
                Log.Write("Repair: " + string.Join("; ", notes));
                if (S.InExam)
                {
                    Monitor keep = ExamScreen(all);
                    ok = keep != null && DisplayManager.OnlyThis(keep.Key);
                }
                else if (S.Normal.Count == 0) ok = DisplayManager.SetActive(all.Select(m => m.Key).ToList());
                else ok = DisplayManager.ApplyPlan(S.Normal);
                LastMessage = ok ? "Repaired: " + string.Join("; ", notes) + "." : "Repair failed: " + DisplayManager.LastError;
                Log.Write(LastMessage);
            }
            else LastMessage = S.InExam ? "Exam layout is fine." : "Screens are fine.";

            // Sound is left alone during an exam. The 8-second wait is used only when the screens
            // were just changed.
            if (includeAudio && !S.InExam) RestoreAudio(notes.Count > 0 ? 8 : 0);
            return ok;
        }
    }
}
