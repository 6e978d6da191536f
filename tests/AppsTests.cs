using System;
using System.Linq;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class AppsTests
    {
        [Fact]
        public void AppsListsKnownAppsOnceEachWithTheNotificationState()
        {
            using (var m = new Machine())
            {
                Assert.Contains("No apps to close", m.Run("apps"));
                m.Start("discord");
                m.Start("teams");
                m.Start("ms-teams");
                string text = m.Run("apps");
                Assert.Contains("Chat             Discord  [no window]", text);
                Assert.Equal(1, text.Split('\n').Count(l => l.Contains("Teams  [no window]")));
                Assert.Contains("Notifications: on", text);
                Assert.Contains("Do not disturb: off", text);
            }
        }

        [Fact]
        public void ConfirmDialogCancelsOrAsksTheListedApps()
        {
            using (var m = new Machine())
            {
                m.Start("discord");
                var apps = Apps.Read().Entries;
                Func<int> asked = () => Machine.Log().Split('\n').Count(l => l.TrimEnd().EndsWith("Asked Discord to close (0 window(s))."));
                int before = asked();
                Assert.Equal(-1, ConfirmCloseDialog.Run(null, apps, true, false));
                Assert.Equal(before, asked());
                // Under Mono no process has a main window, so none is asked, but the app is.
                Assert.Equal(0, ConfirmCloseDialog.Run(null, apps, true, true));
                Assert.Equal(before + 1, asked());
            }
        }

        [Fact]
        public void GuideDateTakesOneFormInANamedZoneOrThePcsZone()
        {
            var d = new GuideDate { at = "2024-05-01 09:30", tz = "Asia/Tokyo" };
            Assert.Equal(new DateTime(2024, 5, 1, 0, 30, 0), d.Utc());
            var local = TimeZoneInfo.ConvertTimeToUtc(new DateTime(2024, 5, 1, 9, 30, 0), TimeZoneInfo.Local);
            d.tz = "Nowhere/Zone";
            Assert.Null(d.Utc());
            d.tz = "";
            Assert.Equal(local, d.Utc());
            d.at = "2024-05-01T09:30";
            Assert.Null(d.Utc());
        }
    }
}
