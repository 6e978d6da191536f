/*
 * Runs a fixed list of exam-readiness checks on a Windows PC and turns each one into a
 * CheckResult. Each result has a category, a title, a pass/warn/fail/info state, a sentence for
 * the student and an optional fix target. RunAll walks the requested IDs in AllIds order and
 * passes each to Run with one shared Ctx. Any exception becomes an Info result, so one broken
 * check cannot stop the rest. Ctx loads the monitor list and the WMI Plug and Play device table on
 * first use, so the screen, camera, microphone, dock and virtual-display checks share one query
 * per run. The other checks read the network stack, registry, firewall COM policy, WMI, a child
 * process, power status, an HTTPS Date header and browser profile folders directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ProctorReady
{
    // Every check the board shows: what it finds, in a sentence the student can act on.
    public static class Checks
    {
        // The IDs, in the order they run.
        public static readonly string[] AllIds = new string[] {
            "single-display", "extra-screens", "virtual-display",
            "layout-health", "receiver-audio",
            "webcam", "microphone", "headphones",
            "docking-station",
            "network", "vpn", "proxy", "firewall", "antivirus",
            "admin", "virtual-machine", "power", "memory-disk", "clock",
            "keyboard", "browser", "proctorio", "notifications", "apps"
        };

        /// <summary>
        /// Cache that lives for one RunAll call; a new call builds a new Ctx and queries again. A
        /// run whose checks never read Monitors or Pnp never performs those queries at all.
        /// </summary>
        private class Ctx
        {
            /// <summary>
            /// Null until Monitors is first read, then holds DisplayManager.List's result for the
            /// rest of the run.
            /// </summary>
            private List<Monitor> monitors;
            /// <summary>
            /// Null until Pnp is first read. Once filled it is never refreshed, so a device plugged
            /// in mid-run is not seen by later checks in the same run.
            /// </summary>
            private List<string[]> pnp;

            // Both are shared by the check functions, each is queried only once per run.
            public List<Monitor> Monitors
            {
                // The ?? assignment stores the first result. If List itself returned null, the
                // next read would call it again.
                get { return monitors ?? (monitors = DisplayManager.List()); }
            }

            // [Class, Name, Status] of all devices Windows knows about.
            public List<string[]> Pnp
            {
                get
                {
                    // The null test makes the WMI query run at most once per Ctx as long as it
                    // succeeds.
                    if (pnp == null)
                    {
                        // Assigned before the query runs. If the query throws part-way, the empty
                        // or partial list stays cached and later checks in this run reuse it
                        // instead of querying again. The check that triggered the load still gets
                        // the exception, which RunAll turns into Info.
                        pnp = new List<string[]>();
                        // One query over every Win32_PnPEntity. Each null property becomes "", so
                        // index 0 is the class, 1 the name and 2 the status, and no later
                        // comparison meets a null.
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                            @"SELECT Name, PNPClass, Status FROM Win32_PnPEntity"))
                            foreach (ManagementObject o in s.Get())
                                pnp.Add(new string[] {
                                    (o["PNPClass"] ?? "").ToString(),
                                    (o["Name"] ?? "").ToString(),
                                    (o["Status"] ?? "").ToString()
                                });
                    }
                    return pnp;
                }
            }
        }

        // A check cannot be allowed to kill the whole board.
        public static List<CheckResult> RunAll(IEnumerable<string> ids)
        {
            // A null argument means every check. Otherwise unknown IDs are dropped, so {"vpn",
            // "clock", "bogus"} becomes {"vpn", "clock"}.
            var wanted = ids == null ? AllIds : ids.Where(i => AllIds.Contains(i)).ToArray();
            var list = new List<CheckResult>();
            var ctx = new Ctx();
            // Iterating AllIds rather than the request fixes the output order and ignores
            // duplicates: {"clock", "vpn", "vpn"} yields vpn and then clock, once each. An empty
            // request gives an empty list.
            foreach (string id in AllIds.Where(wanted.Contains))
            {
                CheckResult r;
                // A thrown exception becomes an Info row whose category is always "Computer" and
                // whose title is the raw ID, with the exception message as detail.
                try { r = Run(id, ctx); }
                catch (Exception e) { r = R(id, "Computer", id, CheckState.Info, "Could not check: " + e.Message); }
                // Run returns null for a check that does not apply, such as receiver-audio with no
                // receiver, or for an ID without a case. Neither leaves a row.
                if (r != null) list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// FixLabel and Fix stay null for checks that offer no action. Callers pass Fix in several
        /// forms (app:, ms-settings:, https:, windowsdefender:, a .msc name), and this file does
        /// not interpret any of them.
        /// </summary>
        private static CheckResult R(string id, string cat, string title, CheckState st,
                                     string detail, string fixLabel = null, string fix = null)
        {
            return new CheckResult { Id = id, Category = cat, Title = title, State = st,
                                     Detail = detail, FixLabel = fixLabel, Fix = fix };
        }

        /// <summary>
        /// Only the searched text is lowercased, not the keywords, so a keyword must be written in
        /// lower case to ever match: Has("USB Virtual Cam", "virtual") is true, but Has("USB
        /// Virtual Cam", "Virtual") is false. A null text counts as "", and an empty keyword list
        /// returns false.
        /// </summary>
        internal static bool Has(string s, params string[] words)
        {
            s = (s ?? "").ToLowerInvariant();
            return words.Any(w => s.Contains(w));
        }

        /// <summary>
        /// Each case returns one result or null. Cases that need screens or devices read them
        /// through the shared Ctx, and every exception escapes to RunAll.
        /// </summary>
        private static CheckResult Run(string id, Ctx c)
        {
            switch (id)
            {
                // ---------------- Screens ----------------
                case "single-display":
                    {
                        // Only active monitors count, and exactly one passes. Zero or two-plus
                        // both fail: two active monitors give "2 screens are on (…). Tests allow
                        // one." with the app:exam fix.
                        var on = c.Monitors.Where(m => m.Active).ToList();
                        if (on.Count == 1)
                            return R(id, "Screens", "One screen only", CheckState.Pass,
                                     "Only " + on[0].Label + " is on.");
                        return R(id, "Screens", "One screen only", CheckState.Fail,
                                     on.Count + " screens are on (" + string.Join(", ", on.Select(m => m.Label).ToArray())
                                     + "). Tests allow one.", "Exam mode", "app:exam");
                    }
                case "extra-screens":
                    {
                        // Inactive monitors that Windows still lists. Any count above zero warns,
                        // and this check never fails.
                        var off = c.Monitors.Where(m => !m.Active).ToList();
                        if (off.Count == 0)
                            return R(id, "Screens", "No extra screens connected", CheckState.Pass,
                                     "Windows sees no other screen.");
                        return R(id, "Screens", "Extra screens still plugged in", CheckState.Warn,
                                 string.Join(", ", off.Select(m => m.Label).ToArray())
                                 + " are switched off but still connected. The proctoring software only sees "
                                 + "switched-on screens, but rules forbid connecting an extra screen: to be safe, "
                                 + "pull their cables at the computer for the test.");
                    }
                case "virtual-display":
                    {
                        // Merges two sources: monitors whose Adapter is exactly "Virtual", and PnP
                        // rows of class Display or Monitor whose name contains a keyword, whatever
                        // their status. Distinct collapses a name found in both sources, but a
                        // monitor label and a device name that differ are both listed.
                        var bad = c.Monitors.Where(m => m.Adapter == "Virtual").Select(m => m.Label)
                            .Concat(c.Pnp.Where(p => (p[0] == "Display" || p[0] == "Monitor")
                                && Has(p[1], "virtual", "idd", "spacedesk", "parsec", "duet",
                                       "luna display", "deskreen", "usb display", "displaylink"))
                                .Select(p => p[1]))
                            .Distinct().ToList();
                        if (bad.Count == 0)
                            return R(id, "Screens", "No virtual screens", CheckState.Pass,
                                     "No virtual or wireless display drivers found.");
                        return R(id, "Screens", "Virtual or extra display drivers", CheckState.Warn,
                                 "Found: " + string.Join(", ", bad.ToArray())
                                 + ". Quit or uninstall these before the test; they can count as an extra screen.",
                                 "Device Manager", "devmgmt.msc");
                    }
                case "layout-health":
                    {
                        // Several monitors on one graphics adapter is normal, nothing to warn about.
                        var adapters = c.Monitors.Select(m => m.Adapter).Distinct().ToList();
                        // App.Problems judges the monitor list. Any problems it returns take
                        // precedence over the adapter warning below, and they are joined with "; "
                        // behind a Repair fix.
                        var problems = App.Problems(c.Monitors);
                        if (problems.Count > 0)
                            return R(id, "Screens", "Screen layout", CheckState.Warn,
                                     string.Join("; ", problems.ToArray()) + ".",
                                     "Repair", "app:repair");
                        // Reached only with no layout problems. More than one distinct adapter
                        // name warns even though the layout itself is fine.
                        if (adapters.Count > 1)
                        {
                            // Picks the adapter group with the fewest monitors. OrderBy is stable,
                            // so on a tie the group met first in the monitor list wins. With
                            // adapters [X, Y, Y], group X (one monitor) is named as the
                            // motherboard output and Y as the card. With three adapters, every
                            // name except the chosen one is joined with "/".
                            var odd = c.Monitors.GroupBy(m => m.Adapter).OrderBy(g => g.Count()).First();
                            return R(id, "Screens", "Screens on two graphics chips", CheckState.Warn,
                                     string.Join(", ", odd.Select(m => m.Label).ToArray()) + " runs from the "
                                     + odd.Key + " output on the motherboard, the rest from the "
                                     + string.Join("/", adapters.Where(v => v != odd.Key).ToArray())
                                     + " card. Windows rebuilds the whole layout every time a device on the "
                                     + "other chip turns on or off (a receiver going to standby does this), "
                                     + "which is the usual cause of screens getting lost. ProctorReady "
                                     + "repairs that automatically; the root fix is to plug everything into "
                                     + "the graphics card.");
                        }
                        // Pass needs both no problems and a single adapter.
                        return R(id, "Screens", "Screen layout", CheckState.Pass,
                                 "All screens are where your normal setup has them.");
                    }
                case "receiver-audio":
                    {
                        // Only monitors flagged IsReceiver matter. With none, the check returns
                        // null and RunAll leaves it out entirely.
                        var recv = c.Monitors.Where(m => m.IsReceiver).ToList();
                        if (recv.Count == 0) return null;
                        // Any inactive receiver gives Info naming the first inactive one. Pass
                        // needs every receiver active, and its message names only the first
                        // receiver.
                        var off = recv.Where(m => !m.Active).ToList();
                        if (off.Count == 0)
                            return R(id, "Sound", "Receiver sound", CheckState.Pass,
                                     recv[0].Label + " gets sound over HDMI.");
                        return R(id, "Sound", "Receiver has no sound", CheckState.Info,
                                 off[0].Label + " is switched off as a screen, and Windows only sends HDMI "
                                 + "sound while that output is on. In exam mode that is expected; outside it "
                                 + "press Repair or switch it on under Screens.");
                    }

                // ---------------- Camera and sound ----------------
                case "webcam":
                    {
                        // Cameras are PnP rows of class Camera or Image whose status is exactly
                        // "OK", so disabled or erroring devices are ignored. Names are
                        // de-duplicated, so two identical models count as one camera.
                        var cams = c.Pnp.Where(p => (p[0] == "Camera" || p[0] == "Image") && p[2] == "OK")
                                       .Select(p => p[1]).Distinct().ToList();
                        // Computed before the empty test; it is simply empty when there are no
                        // cameras.
                        var virt = cams.Where(n => Has(n, Camera.VirtualWords)).ToList();
                        if (cams.Count == 0)
                            return R(id, "Camera & sound", "Webcam", CheckState.Fail,
                                     "No webcam found. A camera with recording permission is required.");
                        // The order of the tests matters. No camera fails first. Then any virtual
                        // name fails even if a real camera also exists. Several cameras only warn,
                        // and only a single non-virtual camera passes.
                        if (virt.Count > 0)
                            return R(id, "Camera & sound", "Webcam", CheckState.Fail,
                                     "Virtual camera software found: " + string.Join(", ", virt.ToArray())
                                     + ". Rules forbid virtual cameras and camera managers: quit or uninstall them.",
                                     "Camera settings", "ms-settings:camera");
                        if (cams.Count > 1)
                            return R(id, "Camera & sound", "Webcam", CheckState.Warn,
                                     cams.Count + " cameras: " + string.Join(", ", cams.ToArray())
                                     + ". Use one and disable the others so the browser picks the right one "
                                     + "(an additional webcam is forbidden).",
                                     "Camera settings", "ms-settings:camera");
                        return R(id, "Camera & sound", "Webcam", CheckState.Pass,
                                 cams[0] + ". For the room scan you must be able to move it round the room "
                                 + "and under the desk: check the cable reaches.");
                    }
                case "microphone":
                    {
                        // Microphones are OK AudioEndpoint rows whose lowercased name contains a
                        // keyword. The "mic " keyword keeps its trailing space, so it only matches
                        // where a space follows. There is no Distinct here, so identical endpoint
                        // names are listed twice.
                        var mics = c.Pnp.Where(p => p[0] == "AudioEndpoint" && p[2] == "OK"
                                                    && Has(p[1], "microphone", "mikrofon", "mic ", "line in"))
                                       .Select(p => p[1]).ToList();
                        if (mics.Count == 0)
                            return R(id, "Camera & sound", "Microphone", CheckState.Fail,
                                     "No working microphone found.", "Sound settings", "ms-settings:sound");
                        return R(id, "Camera & sound", "Microphone", CheckState.Pass,
                                 string.Join(", ", mics.ToArray()) + ". Make sure the browser may use it.",
                                 "Microphone privacy", "ms-settings:privacy-microphone");
                    }
                case "headphones":
                    {
                        // Only outputs that Audio.Outputs marks both Active and Headset count.
                        // None passes, and any number warns with a Bluetooth settings link.
                        var hp = Audio.Outputs().Where(o => o.Active && o.Headset)
                            .Select(o => o.Name).ToList();
                        if (hp.Count == 0)
                            return R(id, "Camera & sound", "No headphones", CheckState.Pass,
                                     "No headphones or earbuds connected.");
                        return R(id, "Camera & sound", "Headphones connected", CheckState.Warn,
                                 string.Join(", ", hp.ToArray()) + ". Earphones, headsets and earplugs are "
                                 + "forbidden: unpair or unplug them and put them away.", "Bluetooth", "ms-settings:bluetooth");
                    }

                // ---------------- Computer ----------------
                case "docking-station":
                    {
                        // Matches OK devices of any class whose lowercased name contains a
                        // keyword. Every keyword contains "dock", so for example "USB Dock
                        // Ethernet" matches.
                        var dock = c.Pnp.Where(p => p[2] == "OK" && Has(p[1], "dock", "thunderbolt(tm) dock", "usb-c dock"))
                                       .Select(p => p[1]).Distinct().ToList();
                        if (dock.Count == 0)
                            return R(id, "Computer", "No docking station", CheckState.Pass,
                                     "No docking station detected. A plain USB multi-port adapter is allowed.");
                        return R(id, "Computer", "Docking station detected", CheckState.Warn,
                                 string.Join(", ", dock.ToArray())
                                 + ". Docking stations are forbidden; use a plain USB multi-port adapter.");
                    }
                case "network":
                    {
                        // A connection counts only if it is up, is not loopback or tunnel, is not
                        // described by a virtual or VPN keyword, and has at least one gateway. An
                        // adapter without a gateway or a VPN adapter therefore never reaches the
                        // branches below.
                        var nets = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                            n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !Has(n.Description, Network.VirtualWords)
                            && !Has(n.Description, Network.VpnWords)
                            && n.GetIPProperties().GatewayAddresses.Any()).ToList();
                        bool wired = nets.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                                || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet);
                        bool wifi = nets.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                        // Order of precedence: none fails; cable plus Wi-Fi warns with a Wi-Fi
                        // link; any other mix of two or more warns; a lone Wi-Fi warns. A single
                        // connection that is not Wi-Fi passes and is named from nets[0]. For
                        // example, one Ethernet and one Wi-Fi adapter, both with gateways, give
                        // "Two connections at once".
                        if (nets.Count == 0)
                            return R(id, "Network", "Internet connection", CheckState.Fail,
                                     "No network connection with internet access.");
                        if (wired && wifi)
                            return R(id, "Network", "Two connections at once", CheckState.Warn,
                                     "Cable and Wi-Fi are both connected. If Windows switches between them "
                                     + "during the test, the test ends: turn Wi-Fi off and stay on the cable.",
                                     "Wi-Fi settings", "ms-settings:network-wifi");
                        if (nets.Count > 1)
                            return R(id, "Network", "Several connections", CheckState.Warn,
                                     string.Join(", ", nets.Select(n => n.Name).ToArray())
                                     + " are all connected. Keep one so Windows cannot switch during the test.",
                                     "Network settings", "ms-settings:network");
                        if (wifi)
                            return R(id, "Network", "Wi-Fi", CheckState.Warn,
                                     "You are on Wi-Fi. A cable is safer; otherwise sit close to the router and "
                                     + "keep others off the network.");
                        return R(id, "Network", "Wired connection", CheckState.Pass,
                                 "One wired connection (" + nets[0].Name + "). Ask others not to stream or "
                                 + "download during the test.", "Speed test", "https://speed.cloudflare.com");
                    }
                case "vpn":
                    {
                        // Unlike the network check, there is no gateway or type filter here. Every
                        // interface that is up goes through Network.IsVpn, and any hit fails.
                        var vpn = NetworkInterface.GetAllNetworkInterfaces()
                            .Where(n => n.OperationalStatus == OperationalStatus.Up && Network.IsVpn(n))
                            .Select(n => n.Name).ToList();
                        if (vpn.Count == 0)
                            return R(id, "Network", "No VPN", CheckState.Pass, "No VPN connection is active.");
                        return R(id, "Network", "VPN active", CheckState.Fail,
                                 string.Join(", ", vpn.ToArray()) + " is connected. Disconnect it and quit the VPN app.",
                                 "VPN settings", "ms-settings:network-vpn");
                    }
                case "proxy":
                    {
                        // Reads the current user's Internet Settings key. A missing key counts as
                        // no proxy and passes.
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                        {
                            // ProxyEnable defaults to 0 when absent, and only the value 1 counts
                            // as on.
                            bool enabled = k != null && Convert.ToInt32(k.GetValue("ProxyEnable", 0)) == 1;
                            // AutoConfigURL must be a string value; any other type reads as unset.
                            string auto = k == null ? null : k.GetValue("AutoConfigURL") as string;
                            if (!enabled && string.IsNullOrEmpty(auto))
                                return R(id, "Network", "No proxy", CheckState.Pass,
                                         "No manual proxy or setup script. Also check 'Automatically detect settings' is off.",
                                         "Proxy settings", "ms-settings:network-proxy");
                            // When both a manual proxy and a script are set, the message names the
                            // manual proxy.
                            return R(id, "Network", "Proxy is on", CheckState.Fail,
                                     (enabled ? "A proxy server is set" : "A proxy setup script is set")
                                     + ". Turn it off in proxy settings, then restart the computer.",
                                     "Proxy settings", "ms-settings:network-proxy");
                        }
                    }
                case "firewall":
                    {
                        // Late-bound COM to the firewall policy object. If the ProgID is not
                        // registered, t is null, CreateInstance throws, and RunAll reports Info.
                        Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                        object fw = Activator.CreateInstance(t);
                        var on = new List<string>();
                        // FirewallEnabled is read once per profile type (1, 2 and 4 as named in
                        // the dictionary), and each result is cast straight to bool.
                        foreach (var e in new Dictionary<int, string> { { 1, "domain" }, { 2, "private" }, { 4, "public" } })
                            if ((bool)t.InvokeMember("FirewallEnabled",
                                System.Reflection.BindingFlags.GetProperty,
                                null, fw, new object[] { e.Key }))
                                on.Add(e.Value);
                        // Pass here means all three profiles are off. Any profile that is on gives
                        // a warning listing the enabled ones.
                        if (on.Count == 0)
                            return R(id, "Computer", "Firewall off", CheckState.Pass,
                                     "Windows Firewall is off. Turn it back on after the test.");
                        return R(id, "Computer", "Firewall is on", CheckState.Warn,
                                 "Windows Firewall is on (" + string.Join(", ", on.ToArray())
                                 + "). The test rules ask you to turn it off just before the test and "
                                 + "on again afterwards.", "Firewall settings", "windowsdefender://network/");
                    }
                case "antivirus":
                    {
                        var on = new List<string>();
                        // Queries the AntiVirusProduct class in the root\SecurityCenter2
                        // namespace. A failing query escapes to RunAll as Info.
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                            @"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                            foreach (ManagementObject o in s.Get())
                            {
                                int state = Convert.ToInt32(o["productState"]);
                                // Takes bits 12 to 15 of productState and counts the product only
                                // when that group equals 1. For 0x061100, shifting right by 12
                                // gives 0x61, and & 0xF gives 1, so it is counted. For 0x060100
                                // the same steps give 0x60 and then 0, so it is not.
                                if (((state >> 12) & 0xF) == 1) on.Add((o["displayName"] ?? "").ToString());
                            }
                        if (on.Count == 0)
                            return R(id, "Computer", "Antivirus off", CheckState.Pass,
                                     "No antivirus real-time protection is running. Turn it back on after the test.");
                        return R(id, "Computer", "Antivirus is on", CheckState.Warn,
                                 string.Join(", ", on.ToArray()) + " is running. The test rules ask you to turn "
                                 + "real-time protection off just before the test (it can block the webcam) "
                                 + "and on again afterwards.", "Virus protection", "windowsdefender://threat/");
                    }
                case "admin":
                    {
                        // S-1-5-32-544 is the Administrators group.
                        Process p = Process.Start(new ProcessStartInfo("whoami", "/groups")
                            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
                        // Reading all output before waiting means whoami can never block on a full
                        // pipe. The 3-second wait only follows an output stream that has already
                        // ended. If whoami cannot start, Process.Start throws and the check
                        // becomes Info.
                        string groups = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(3000);
                        p.Dispose();
                        // A plain substring test over the whole group listing.
                        if (groups.Contains("S-1-5-32-544"))
                            return R(id, "Computer", "Administrator rights", CheckState.Pass,
                                     "Your account is an administrator.");
                        return R(id, "Computer", "No administrator rights", CheckState.Fail,
                                 "Your account is not an administrator. The test requires full administrator "
                                 + "rights (work laptops often lack them).");
                    }
                case "virtual-machine":
                    {
                        // Starts empty, so a query that returns no rows matches no keyword and
                        // passes.
                        string vendor = "";
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                            "SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                            foreach (ManagementObject o in s.Get())
                                vendor = o["Manufacturer"] + " " + o["Model"];
                        // Manufacturer and Model of the last row are joined with a space, and a
                        // null property adds nothing. A model string containing "Virtual Machine"
                        // therefore fails.
                        if (Has(vendor, "virtual", "vmware", "virtualbox", "qemu", "kvm", "parallels", "xen"))
                            return R(id, "Computer", "Virtual machine", CheckState.Fail,
                                     "This looks like a virtual machine (" + vendor.Trim()
                                     + "). Tests must run on the real computer.");
                        return R(id, "Computer", "Real computer", CheckState.Pass, "Not a virtual machine.");
                    }
                case "power":
                    {
                        PowerStatus ps = SystemInformation.PowerStatus;
                        // A machine that reports no system battery passes as a desktop before the
                        // line status is looked at.
                        if (ps.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery))
                            return R(id, "Computer", "Mains power", CheckState.Pass, "Desktop computer on mains power.");
                        // Only Online passes for a battery machine. Offline and Unknown both fall
                        // through to the fail below.
                        if (ps.PowerLineStatus == PowerLineStatus.Online)
                            return R(id, "Computer", "Charger plugged in", CheckState.Pass,
                                     "Laptop is on its charger. Leave it plugged in: plugging it in during the "
                                     + "test can end the test.");
                        return R(id, "Computer", "On battery", CheckState.Fail,
                                 "Plug the charger in now, before the test. Plugging it in once the test has "
                                 + "started can end the test.");
                    }
                case "memory-disk":
                    {
                        // CIM reports KB; FreePhysicalMemory/1048576 is KiB -> GiB.
                        ulong freeKb = 0;
                        // The last row wins. With no row, freeKb stays 0 and the check fails on
                        // memory.
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                            @"SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
                            foreach (ManagementObject o in s.Get())
                                freeKb = Convert.ToUInt64(o["FreePhysicalMemory"]);
                        // Example: 3145728 KB / 1048576 = 3.0 GB, which is above the 2 GB floor.
                        double ramGb = freeKb / 1048576.0;
                        // Root of the drive holding the system directory, such as "C:\" from
                        // "C:\Windows\system32". AvailableFreeSpace is the space the current user
                        // may use.
                        DriveInfo dr = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                        double diskGb = dr.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                        string msg = string.Format("{0:0.0} GB memory free, {1:0.0} GB disk free. Needed: 2 GB memory, 250 MB disk. Close programs.", ramGb, diskGb);
                        // Either shortage fails with the same combined message. 1.5 GB of memory
                        // with 100 GB of disk fails on memory alone, and disk below 0.25 GB fails
                        // even with plenty of memory.
                        if (ramGb < 2 || diskGb < 0.25)
                            return R(id, "Computer", "Memory and disk", CheckState.Fail, msg);
                        return R(id, "Computer", "Memory and disk", CheckState.Pass,
                                 string.Format("{0:0.0} GB memory free, {1:0.0} GB disk free.", ramGb, diskGb));
                    }
                case "clock":
                    {
                        // Compares the local clock with the Date header of a public web server.
                        string tzc = TimeZoneInfo.Local.DisplayName;
                        // Any failure in here, including a timeout or a missing Date header, lands
                        // in the catch below as Info. A machine without internet never fails this
                        // check.
                        try
                        {
                            // ServicePointManager is static, so this protocol choice stays in
                            // force for every later web request in the process.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://eu-careers.europa.eu/");
                            // HEAD with no redirects: only the headers of this server's own first
                            // response are needed, within 5 seconds.
                            req.Method = "HEAD";
                            req.Timeout = 5000;
                            req.AllowAutoRedirect = false;
                            req.UserAgent = "ProctorReady/1.0";
                            HttpWebResponse resp;
                            try { resp = (HttpWebResponse)req.GetResponse(); }
                            catch (WebException we)
                            {
                                // An error status still carries the server's Date header.
                                resp = we.Response as HttpWebResponse;
                                // No response at all, such as a timeout or a failed name lookup,
                                // is rethrown into the outer catch.
                                if (resp == null) throw;
                            }
                            DateTime srv;
                            using (resp)
                                srv = DateTime.Parse(resp.Headers["Date"], CultureInfo.InvariantCulture).ToUniversalTime();
                            TimeSpan off = DateTime.UtcNow - srv;
                            // The direction is ignored. Local 12:01:30 UTC against a server
                            // 12:00:00 gives 90 seconds and fails, while 45 seconds either way
                            // passes. The header only carries whole seconds, and network delay
                            // adds a little more.
                            double secs = Math.Abs(off.TotalSeconds);
                            if (secs > 60)
                                return R(id, "Computer", "Clock is off", CheckState.Fail,
                                         string.Format("Your clock is {0:0} seconds off. Turn on 'Set time automatically'. Time zone: {1}.", secs, tzc),
                                         "Date & time", "ms-settings:dateandtime");
                            return R(id, "Computer", "Clock and time zone", CheckState.Pass,
                                     "Clock is correct. Time zone: " + tzc + ". Check this is where you are.",
                                     "Date & time", "ms-settings:dateandtime");
                        }
                        catch
                        {
                            return R(id, "Computer", "Clock and time zone", CheckState.Info,
                                     "Could not compare with internet time. Time zone: " + tzc + ".",
                                     "Date & time", "ms-settings:dateandtime");
                        }
                    }
                case "keyboard":
                    {
                        // Lists each installed input language as its layout name plus culture
                        // code, such as "German (de-DE)". The result is always Info.
                        var codes = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                                        .Select(l => l.LayoutName + " (" + l.Culture.Name + ")").ToList();
                        return R(id, "Computer", "Keyboard layouts", CheckState.Info,
                                 "Installed: " + string.Join(", ", codes.ToArray())
                                 + ". Check the layout suits your test language (umlauts, accents).",
                                 "Language settings", "ms-settings:regionlanguage");
                    }

                // ---------------- Software ----------------
                case "browser":
                    {
                        var found = new List<string>();
                        int major = 0;
                        // Browsers gives at most one path each for Chrome and Edge. Each
                        // executable's file version is listed, and the highest major part across
                        // both is kept.
                        foreach (KeyValuePair<string, string> b in Browsers())
                        {
                            if (!File.Exists(b.Value)) continue;
                            FileVersionInfo v = FileVersionInfo.GetVersionInfo(b.Value);
                            found.Add(b.Key + " " + v.ProductVersion);
                            major = Math.Max(major, v.ProductMajorPart);
                        }
                        if (found.Count == 0)
                            return R(id, "Browser", "Chrome or Edge", CheckState.Fail,
                                     "Neither Google Chrome nor Microsoft Edge was found.");
                        // Only the highest major counts, so Chrome 140 alongside Edge 150 passes.
                        // Chrome 140 alone fails and lists "Chrome 140…".
                        if (major < 148)
                            return R(id, "Browser", "Browser too old", CheckState.Fail,
                                     string.Join(", ", found.ToArray()) + ". Version 148 or newer is needed: "
                                     + "update via the browser's Help > About.");
                        return R(id, "Browser", "Chrome or Edge", CheckState.Pass,
                                 string.Join(", ", found.ToArray()) + ". Close every other tab before the test.");
                    }
                case "proctorio":
                    {
                        // Passes if any Chrome or Edge profile holds the extension. A miss fails
                        // and links to the public download site.
                        var hits = ProctorioInstalled();
                        if (hits.Count > 0)
                            return R(id, "Browser", "Proctorio extension", CheckState.Pass,
                                     "Installed in " + string.Join(", ", hits.ToArray()) + ". Do not remove it during the test period.");
                        return R(id, "Browser", "Proctorio extension missing", CheckState.Fail,
                                 "Proctorio was not found in Chrome or Edge. Install it in the browser you will use.",
                                 "getproctorio.com", "https://getproctorio.com/");
                    }
                case "notifications":
                    {
                        // Pop-ups grab the foreground and pull the browser out of full screen, which ends the test.
                        NotificationState ns = Apps.ReadNotifications();
                        // DoNotDisturb is nullable, and only true passes here, before the
                        // notification setting is consulted. False and null both fall through.
                        if (ns.DoNotDisturb == true)
                            return R(id, "Apps", "Do not disturb is on", CheckState.Pass,
                                     "Pop-ups are held back until you turn it off.");
                        // A null Notifications means the setting could not be read, which gives
                        // Info. False passes and true warns.
                        if (ns.Notifications == null)
                            return R(id, "Apps", "Notifications", CheckState.Info,
                                     "Could not read the notification setting (see the log).",
                                     "Notification settings", "ms-settings:notifications");
                        if (ns.Notifications == false)
                            return R(id, "Apps", "Notifications off", CheckState.Pass,
                                     "Windows notifications are off.");
                        return R(id, "Apps", "Notifications are on", CheckState.Warn,
                                 "A pop-up can pull the browser out of full screen, which ends the test. "
                                 + "Turn on Do not disturb for the test.",
                                 "Notification settings", "ms-settings:notifications");
                    }
                case "apps":
                    {
                        AppsSnapshot snap = Apps.Read();
                        // A failed read gives Info. Otherwise an empty Entries list passes, and
                        // any entry warns with every label and the app:close-apps fix.
                        if (snap.Failed)
                            return R(id, "Apps", "Background apps", CheckState.Info,
                                     "Could not read the running apps (see the log).");
                        if (snap.Entries.Count == 0)
                            return R(id, "Apps", "Background apps", CheckState.Pass,
                                     "No chat, remote-control, recording or game apps running.");
                        return R(id, "Apps", "Apps to close", CheckState.Warn,
                                 string.Join(", ", snap.Entries.Select(a => a.Label).ToArray())
                                 + ". Close all apps and tabs except the test browser.", "Close them", "app:close-apps");
                    }
            }
            // Reached only for an ID without a case; RunAll drops the null.
            return null;
        }

        // ---------------- shared helpers ----------------

        // Where Chrome and Edge live.
        public static Dictionary<string, string> Browsers()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var r = new Dictionary<string, string>();
            // Chrome is looked for machine-wide in Program Files, then Program Files (x86), then
            // per-user. The first path that exists wins.
            string[] chrome = { Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                                Path.Combine(local, @"Google\Chrome\Application\chrome.exe") };
            foreach (string p in chrome) if (File.Exists(p)) { r["Chrome"] = p; break; }
            // Edge checks Program Files (x86) before Program Files. A browser that is not found
            // gets no key, so the result holds zero, one or two entries.
            foreach (string p in new[] { Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                                         Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe") })
                if (File.Exists(p)) { r["Edge"] = p; break; }
            return r;
        }

        // The Proctorio extension ID, same ID for Chrome and Edge.
        private const string ProctorioChromeId = "fpmapakogndmenjcfoajifaaonnkpkei";

        // Looks in every browser profile for the extension ID, or else for a manifest.json
        // that mentions Proctorio.
        public static List<string> ProctorioInstalled()
        {
            // Only the current user's Chrome and Edge data folders are searched.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var browsers = new Dictionary<string, string>
            {
                { "Chrome", Path.Combine(local, @"Google\Chrome\User Data") },
                { "Edge",   Path.Combine(local, @"Microsoft\Edge\User Data") }
            };
            var hits = new List<string>();
            foreach (var b in browsers)
            {
                if (!Directory.Exists(b.Value)) continue;
                // Every direct subfolder of User Data is treated as a profile. Those without an
                // Extensions folder are skipped.
                foreach (string profile in Directory.GetDirectories(b.Value))
                {
                    string ext = Path.Combine(profile, "Extensions");
                    if (!Directory.Exists(ext)) continue;
                    // Fast path: a folder named after the fixed extension ID.
                    bool yes = Directory.Exists(Path.Combine(ext, ProctorioChromeId));
                    if (!yes)
                        foreach (string id in Directory.GetDirectories(ext))
                        {
                            // Fallback: for each extension folder, up to three manifest.json files
                            // found anywhere beneath it are read and searched case-insensitively
                            // for "proctorio". Unreadable files are skipped by the empty catch.
                            foreach (string mf in Directory.GetFiles(id, "manifest.json", SearchOption.AllDirectories).Take(3))
                                try
                                {
                                    if (File.ReadAllText(mf).IndexOf("proctorio", StringComparison.OrdinalIgnoreCase) >= 0)
                                        { yes = true; break; }
                                }
                                catch { }
                            // The break above only leaves the manifest loop. This one stops
                            // scanning the profile's other extensions once one has matched.
                            if (yes) break;
                        }
                    // Each matching profile adds one entry made of the browser name and the
                    // profile folder name, such as "Edge (X)" for a folder named X.
                    if (yes) hits.Add(b.Key + " (" + Path.GetFileName(profile) + ")");
                }
            }
            // Empty when neither data folder exists or no profile matches, which the proctorio
            // case reports as a fail.
            return hits;
        }
    }
}
