/*
 * Sound tests drive Machine through the sound, save-normal, exam, normal and repair commands
 * against the rows of audio.txt, and check the printed report, the saved audio output id and the
 * log. Other tests call App.RestoreAudio, Machine.Row and Audio.Outputs directly. Rows are changed
 * by column number with Machine.Set between calls.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// The output id that save-normal and exam are expected to store in NormalAudioId.
        /// </summary>
        const string Receiver = "{0.0.0.00000000}.{5d2e8c41-7b3a-4f09-9c1e-a84b62f0d317}";

        [Fact]
        public void SoundShowsMicrophonesOutputPermissionAndHeadsets()
        {
            using (var m = new Machine())
            {
                // Setting "Deny" under the microphone consent key should show up as "Apps:
                // blocked" in the Permission line below.
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone"))
                    k.SetValue("Value", "Deny");
                Assert.Equal(
                    "Active    Microphone (HD Pro Webcam C920)  [default]\n" +
                    "Disabled  Headset Microphone (WH-1000XM4)  [headset]\n" +
                    "Microphone: Microphone (HD Pro Webcam C920), volume 80 %, not muted\n" +
                    "Permission: Microphone access: allowed, Apps: blocked, Desktop apps (browsers): allowed\n" +
                    "Output: DENON-AVR (Intel(R) Display Audio), volume 45 %, not muted\n" +
                    "Headsets: Headphones (WH-1000XM4)\n", m.Run("sound").Replace("\r", ""));
            }
        }

        [Fact]
        public void SaveNormalKeepsTheLayoutAndTheOutput()
        {
            using (var m = new Machine())
            {
                Assert.Contains("Saved the current layout as your normal setup.", m.Run("save-normal"));
                Assert.Equal(Receiver, Settings.Current.NormalAudioId);
                // The enabled plans are the three screens that are on in Initial, in list order.
                Assert.Equal(new[] { "DELL U2720Q", "LG ULTRAGEAR", "DENON-AVR" }, Settings.Current.Normal.Where(p => p.Enabled).Select(p => p.Name));
                Assert.Contains("\"NormalAudioId\":\"" + Receiver + "\"", Machine.SettingsFile());
            }
        }

        [Fact]
        public void NormalPutsSoundBackOnTheReceiver()
        {
            using (var m = new Machine())
            {
                // Exam records the current output as NormalAudioId without a save-normal first,
                // and moves sound to the speakers.
                m.Run("exam");
                Assert.Equal(Receiver, Settings.Current.NormalAudioId);
                Assert.Contains("Output: Speakers (Realtek(R) Audio)", m.Run("sound"));
                m.Run("normal");
                Assert.Contains("Output: DENON-AVR (Intel(R) Display Audio)", m.Run("sound"));
                // Normal writes the switch back to the receiver to the log.
                Assert.Contains("Sound back on DENON-AVR (Intel(R) Display Audio).", Machine.Log());
            }
        }

        [Fact]
        public void RepairRestoresSoundOutsideExamMode()
        {
            using (var m = new Machine())
            {
                m.Run("save-normal");
                m.Set("audio.txt", "DENON-AVR", 7, "no");
                // Column 7 moves the default output from the receiver to the speakers, with the
                // screens left untouched.
                m.Set("audio.txt", "Speakers", 7, "yes");
                // The repair still reports only screens, but as the next line shows, it also puts
                // the sound back.
                Assert.Contains("Screens are fine.", m.Run("repair"));
                Assert.Contains("Output: DENON-AVR", m.Run("sound"));
            }
        }

        [Fact]
        public void HeadphonesRowWarnsForActiveHeadphones()
        {
            using (var m = new Machine())
            {
                Assert.StartsWith("Warn Headphones connected: Headphones (WH-1000XM4).", Machine.Row("headphones"));
                // Marking the headphones row as unplugged turns the warning row into a Pass.
                m.Set("audio.txt", "Headphones (", 2, "unplugged");
                Assert.StartsWith("Pass No headphones", Machine.Row("headphones"));
            }
        }

        [Fact]
        public void RestoreAudioWaitsOnlyForAnOutputThatIsThere()
        {
            using (var m = new Machine())
            {
                Settings.Current.NormalAudioId = Receiver;
                // The log's line count is taken so that any new switch line would show up.
                int switched = Machine.Log().Split('\n').Length;
                Assert.True(App.RestoreAudio(0));
                // The output is already on the receiver, so RestoreAudio returns true without
                // adding a log line.
                Assert.Equal(switched, Machine.Log().Split('\n').Length);
                m.Run("off", "DENON");
                // After the DENON screen is turned off, the receiver output is no longer found and
                // RestoreAudio returns false.
                Assert.False(App.RestoreAudio(0));
            }
        }

        [Fact]
        public void HeadsetComesFromTheFormFactor()
        {
            using (var m = new Machine())
            {
                foreach (var form in new[] { "headphones", "headset", "speakers", "hdmi" })
                {
                    // Column 3 holds the form factor; Headset must be true for exactly the values
                    // starting with "head", so headphones and headset count and speakers and hdmi
                    // do not.
                    m.Set("audio.txt", "Speakers", 3, form);
                    Assert.Equal(form.StartsWith("head"), Audio.Outputs().Single(o => o.Name.StartsWith("Speakers")).Headset);
                }
            }
        }
    }
}
