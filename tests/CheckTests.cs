using System.Linq;
using Microsoft.Win32;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class CheckTests
    {
        [Fact]
        public void CheckPrintsEveryRowInOrder()
        {
            using (var m = new Machine())
            {
                var lines = m.Run("check").Trim().Split('\n');
                Assert.Equal(24, lines.Length);
                Assert.StartsWith("FAIL  One screen only:", lines[0]);
                Assert.StartsWith("FAIL  Webcam: Virtual camera software found", lines[5]);
                Assert.StartsWith("WARN  Headphones connected:", lines[7]);
                Assert.StartsWith("INFO  firewall: Could not check:", lines[12]);
                Assert.StartsWith("WARN  Antivirus is on:", lines[13]);
                Assert.Contains("Administrator rights:", lines[14]);
                Assert.StartsWith("INFO  power: Could not check:", lines[16]);
                Assert.StartsWith("INFO  memory-disk: Could not check:", lines[17]);
                Assert.Contains("Clock", lines[18]);
                Assert.StartsWith("PASS  Background apps:", lines[23]);
            }
        }

        [Fact]
        public void SingleDisplayPassesOnlyWithOneScreenOn()
        {
            using (var m = new Machine())
            {
                Assert.Equal("Fail One screen only: 3 screens are on (DELL U2720Q, LG ULTRAGEAR, DENON-AVR). Tests allow one.", Machine.Row("single-display"));
                m.Run("only", "DELL");
                Assert.Equal("Pass One screen only: Only DELL U2720Q is on.", Machine.Row("single-display"));
            }
        }

        [Fact]
        public void ExtraScreensWarnsForAScreenSwitchedOffButConnected()
        {
            using (var m = new Machine())
            {
                Assert.StartsWith("Warn Extra screens still plugged in: BenQ GW2480 are switched off", Machine.Row("extra-screens"));
                m.Run("on", "BenQ");
                Assert.Equal("Pass No extra screens connected: Windows sees no other screen.", Machine.Row("extra-screens"));
            }
        }

        [Fact]
        public void LayoutHealthNamesAProblemBeforeTheTwoAdapterAdvice()
        {
            using (var m = new Machine())
            {
                m.Run("save-normal");
                Assert.StartsWith("Warn Screens on two graphics chips: DENON-AVR runs from the Intel output on the motherboard, the rest from the NVIDIA card.", Machine.Row("layout-health"));
                m.Set("displays.txt", "LG ULTRAGEAR", 10, "no");
                Assert.Equal("Warn Screen layout: LG ULTRAGEAR is connected but switched off in Windows.", Machine.Row("layout-health"));
            }
        }

        [Fact]
        public void ReceiverAudioHasNoRowWithoutAReceiver()
        {
            using (var m = new Machine())
            {
                Assert.Equal("Pass Receiver sound: DENON-AVR gets sound over HDMI.", Machine.Row("receiver-audio"));
                m.Run("off", "DENON");
                Assert.StartsWith("Info Receiver has no sound: DENON-AVR is switched off as a screen", Machine.Row("receiver-audio"));
                m.Set("displays.txt", "DENON-AVR", 5, "PHL 272E1");
                Assert.Empty(Checks.RunAll(new[] { "receiver-audio" }));
            }
        }

        [Fact]
        public void NotificationsPassWithDoNotDisturbWhateverTheSetting()
        {
            using (var m = new Machine())
            {
                Assert.StartsWith("Warn Notifications are on:", Machine.Row("notifications"));
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                    k.SetValue("ToastEnabled", 0);
                Assert.Equal("Pass Notifications off: Windows notifications are off.", Machine.Row("notifications"));
                m.Edit("dnd.txt", "off", l => l.Replace("off", "on"));
                Assert.Equal("Pass Do not disturb is on: Pop-ups are held back until you turn it off.", Machine.Row("notifications"));
            }
        }
    }
}
