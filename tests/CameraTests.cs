using System.IO;
using Microsoft.Win32;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class CameraTests
    {
        const string Consent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

        [Fact]
        public void CameraShowsTheCamerasTheirAppsPermissionAndUse()
        {
            using (var m = new Machine())
            {
                File.AppendAllText(Path.Combine(m.Folder, "wmi.txt"),
                    @"root\cimv2 | Win32_PnPEntity | Name=USB2.0 Camera | PNPClass=Image | Status=Error | ConfigManagerErrorCode=10" + "\n");
                m.Start("obs64");
                using (var k = Registry.CurrentUser.CreateSubKey(Consent + @"\NonPackaged"))
                    k.SetValue("Value", "Deny");
                using (var k = Registry.CurrentUser.CreateSubKey(Consent + @"\NonPackaged\C:#Program Files#obs-studio#bin#64bit#obs64.exe"))
                {
                    k.SetValue("LastUsedTimeStart", 134100000000000000L, RegistryValueKind.QWord);
                    k.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
                }
                Assert.Equal(
                    "Ok        HD Pro Webcam C920  [browser default]\n" +
                    "Ok        OBS Virtual Camera  [virtual]\n" +
                    "Disabled  Integrated Camera\n" +
                    "Error 10  USB2.0 Camera\n" +
                    "Camera apps: OBS\n" +
                    "Permission: Camera access: allowed, Apps: allowed, Desktop apps (browsers): blocked\n" +
                    "In use now: obs64.exe\n", m.Run("camera").Replace("\r", ""));
            }
        }

        [Fact]
        public void CameraWithoutWmiStillGivesTheRestOfTheReport()
        {
            using (var m = new Machine())
            {
                File.Delete(Path.Combine(m.Folder, "wmi.txt"));
                Assert.Equal(
                    "Cameras: could not read\n" +
                    "Camera apps: none running\n" +
                    "Permission: Camera access: allowed, Apps: allowed, Desktop apps (browsers): allowed\n" +
                    "In use now: no app\n", m.Run("camera").Replace("\r", ""));
            }
        }

        [Fact]
        public void DeviceRowsOfCheckFollowWmi()
        {
            using (var m = new Machine())
            {
                Assert.Equal("Pass No virtual screens: No virtual or wireless display drivers found.", Machine.Row("virtual-display"));
                Assert.StartsWith("Pass Microphone: Microphone (HD Pro Webcam C920).", Machine.Row("microphone"));
                Assert.StartsWith("Pass No docking station:", Machine.Row("docking-station"));
                Assert.StartsWith("Warn Antivirus is on: Windows Defender is running.", Machine.Row("antivirus"));
                Assert.Equal("Pass Real computer: Not a virtual machine.", Machine.Row("virtual-machine"));

                // A virtual camera fails the row before several real ones warn.
                m.Set("wmi.txt", "Integrated Camera", 4, "Status=OK");
                Assert.StartsWith("Fail Webcam: Virtual camera software found: OBS Virtual Camera.", Machine.Row("webcam"));
                m.Edit("wmi.txt", "OBS Virtual Camera", l => "");
                Assert.StartsWith("Warn Webcam: 2 cameras: HD Pro Webcam C920, Integrated Camera.", Machine.Row("webcam"));

                File.AppendAllText(Path.Combine(m.Folder, "wmi.txt"),
                    "root\\cimv2 | Win32_PnPEntity | Name=Dell Thunderbolt Dock WD19TB | PNPClass=USB | Status=OK\n" +
                    "root\\cimv2 | Win32_PnPEntity | Name=spacedesk Graphics Adapter | PNPClass=Display | Status=OK\n");
                m.Set("wmi.txt", "Microphone (HD Pro", 4, "Status=Error");
                m.Set("wmi.txt", "AntiVirusProduct", 3, "productState=393472");
                m.Set("wmi.txt", "Win32_ComputerSystem", 3, "Model=VMware Virtual Platform");
                Assert.StartsWith("Warn Docking station detected: Dell Thunderbolt Dock WD19TB.", Machine.Row("docking-station"));
                Assert.StartsWith("Warn Virtual or extra display drivers: Found: spacedesk Graphics Adapter.", Machine.Row("virtual-display"));
                Assert.StartsWith("Fail Microphone: No working microphone found.", Machine.Row("microphone"));
                Assert.StartsWith("Pass Antivirus off:", Machine.Row("antivirus"));
                Assert.Equal("Fail Virtual machine: This looks like a virtual machine (Dell Inc. VMware Virtual Platform). Tests must run on the real computer.", Machine.Row("virtual-machine"));
            }
        }
    }
}
