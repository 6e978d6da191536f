using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ProctorReady
{
    // Reads and changes the Windows display layout with the Connecting and
    // Configuring Displays API. Screens are keyed by their MonitorDevicePath,
    // which is stable per monitor and adapter port.
    public static class DisplayManager
    {
        public static string LastError = "";

        // QueryDisplayConfig can return ERROR_INSUFFICIENT_BUFFER when the layout
        // changes between the size query and the query itself; retry a few times.
        private static bool Query(uint flags, out Native.PATH_INFO[] paths, out Native.MODE_INFO[] modes)
        {
            // Both outputs start empty, so a caller that ignores the return value still gets
            // arrays rather than null.
            paths = new Native.PATH_INFO[0];
            modes = new Native.MODE_INFO[0];

            for (int attempt = 0; attempt < 5; attempt++)
            {
                uint pathCount, modeCount;
                if (Native.GetDisplayConfigBufferSizes(flags, out pathCount, out modeCount) != 0)
                    return false;

                var p = new Native.PATH_INFO[pathCount];
                var m = new Native.MODE_INFO[modeCount];
                // The counts are passed by ref; on success they are reduced to the number of
                // entries actually filled.
                int rc = Native.QueryDisplayConfig(flags, ref pathCount, p, ref modeCount, m, IntPtr.Zero);
                if (rc == Native.ERROR_INSUFFICIENT_BUFFER) continue;
                if (rc != 0) return false;

                // Trims the arrays to the counts QueryDisplayConfig reported, so callers never see
                // unfilled trailing entries.
                Array.Resize(ref p, (int)pathCount);
                Array.Resize(ref m, (int)modeCount);
                paths = p;
                modes = m;
                return true;
            }
            // Five insufficient-buffer results in a row give up and report failure.
            return false;
        }

        private static Native.TARGET_DEVICE_NAME TargetName(Native.LUID adapter, uint id)
        {
            var n = new Native.TARGET_DEVICE_NAME();
            n.Header.Type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
            n.Header.Size = (uint)Marshal.SizeOf(typeof(Native.TARGET_DEVICE_NAME));
            n.Header.AdapterId = adapter;
            n.Header.Id = id;
            Native.DisplayConfigGetDeviceInfo(ref n);
            return n;
        }

        private static string SourceName(Native.LUID adapter, uint id)
        {
            var n = new Native.SOURCE_DEVICE_NAME();
            n.Header.Type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
            n.Header.Size = (uint)Marshal.SizeOf(typeof(Native.SOURCE_DEVICE_NAME));
            n.Header.AdapterId = adapter;
            n.Header.Id = id;
            Native.DisplayConfigGetDeviceInfo(ref n);
            return n.ViewGdiDeviceName;
        }

        // The GPU behind a display, taken from the PCI vendor ID in the device
        // path. Best effort: "Virtual" when the path carries no GPU vendor.
        private static string AdapterVendor(Native.LUID adapter)
        {
            var a = new Native.ADAPTER_NAME();
            a.Header.Type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME;
            a.Header.Size = (uint)Marshal.SizeOf(typeof(Native.ADAPTER_NAME));
            a.Header.AdapterId = adapter;
            a.Header.Id = 0;
            Native.DisplayConfigGetDeviceInfo(ref a);

            string path = (a.AdapterDevicePath ?? "").ToUpperInvariant();
            if (path.Contains("VEN_10DE")) return "NVIDIA";
            if (path.Contains("VEN_1002") || path.Contains("VEN_1022")) return "AMD";
            if (path.Contains("VEN_8086")) return "Intel";
            if (path.Contains("VEN_")) return "GPU";
            return "Virtual";
        }

        public static string TechName(uint tech)
        {
            switch (tech)
            {
                case 0: return "VGA";
                case 4: return "DVI";
                case 5: return "HDMI";
                case 6: return "LVDS";
                case 10: return "DisplayPort";
                case 11: return "DisplayPort (laptop)";
                case 12: return "USB-C/DP (laptop)";
                case 15: return "Wireless";
                case Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL: return "Internal";
                case Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER: return "Other";
                default: return "Type " + tech;
            }
        }

        // The EDID manufacturer and product code from the hardware ID string. It
        // identifies a monitor model, so it can match a screen when the port
        // changes or a duplicate display is used in its place.
        private static string EdidCode(ushort mfg, ushort prod)
        {
            // The manufacturer ID arrives byte-swapped; swapping restores the big-endian word that
            // packs three 5-bit letters, where 1 means 'A'.
            int v = ((mfg & 0xFF) << 8) | ((mfg >> 8) & 0xFF);
            char c1 = (char)('A' + ((v >> 10) & 0x1F) - 1);
            char c2 = (char)('A' + ((v >> 5) & 0x1F) - 1);
            char c3 = (char)('A' + (v & 0x1F) - 1);
            // The three letters followed by the product code as four hex digits, e.g. product
            // 0x1A2B gives the suffix "1A2B".
            return c1.ToString() + c2 + c3 + prod.ToString("X4");
        }

        public static List<Monitor> List()
        {
            var result = new List<Monitor>();
            Native.PATH_INFO[] paths;
            Native.MODE_INFO[] modes;
            if (!Query(Native.QDC_ALL_PATHS, out paths, out modes)) { LastError = "QueryDisplayConfig failed"; return result; }

            // A target can show up on more than one path; keep a single display
            // per target, preferring the active path.
            var seen = new Dictionary<string, Monitor>();

            foreach (var p in paths)
            {
                bool active = ((p.Flags & Native.DISPLAYCONFIG_PATH_ACTIVE) != 0);
                // Inactive paths are kept only when a monitor is attached to the target, so free
                // ports are dropped.
                if (!active && p.Target.TargetAvailable == 0) continue;  // not connected

                string group = p.Target.AdapterId.Low + ":" + p.Target.AdapterId.High + ":" + p.Target.Id;
                Monitor prior;
                // A later path replaces an earlier one for the same target only when the earlier
                // was inactive and this one is active.
                if (seen.TryGetValue(group, out prior) && (prior.Active || !active)) continue;

                var tn = TargetName(p.Target.AdapterId, p.Target.Id);
                // Targets that report no monitor path cannot be keyed and are skipped.
                if (string.IsNullOrEmpty(tn.MonitorDevicePath)) continue;

                var m = new Monitor
                {
                    Key = tn.MonitorDevicePath,
                    EdidId = EdidCode(tn.EdidManufactureId, tn.EdidProductCodeId),
                    Name = tn.MonitorFriendlyDeviceName,
                    Connection = TechName(p.Target.OutputTechnology),
                    Adapter = AdapterVendor(p.Target.AdapterId),
                    Active = active,
                    Rotation = p.Target.Rotation == 0 ? 1u : p.Target.Rotation,
                    AdapterLuid = p.Target.AdapterId,
                    TargetId = p.Target.Id,
                };

                // A zero denominator leaves RefreshHz at its default rather than dividing by zero;
                // e.g. 59940/1000 rounds to 59.9.
                if (p.Target.RefreshRate.Denominator != 0)
                    m.RefreshHz = Math.Round((double)p.Target.RefreshRate.Numerator / p.Target.RefreshRate.Denominator, 1);

                if (active)
                {
                    m.GdiName = SourceName(p.Source.AdapterId, p.Source.Id);
                    // A path whose source mode index is out of range leaves position and size at
                    // their defaults.
                    if (p.Source.ModeIdx < modes.Length)
                    {
                        var sm = modes[p.Source.ModeIdx];
                        m.X = sm.X; m.Y = sm.Y;
                        // The source mode is the desktop surface, so its size already follows
                        // rotation 2 and 4.
                        m.Width = (int)sm.Width;
                        m.Height = (int)sm.Height;
                        // Primary is inferred from the desktop origin, which is where Windows
                        // places the primary screen.
                        m.Primary = (sm.X == 0 && sm.Y == 0);
                    }
                }

                seen[group] = m;
            }

            // Active screens first, then left to right, then by name.
            result.AddRange(seen.Values.OrderByDescending(x => x.Active).ThenBy(x => x.X).ThenBy(x => x.Name));
            return result;
        }

        // Find a screen by its monitor key, then by its model code, and last by
        // a part of its friendly name.
        public static Monitor Find(List<Monitor> all, string keyOrName)
        {
            // Null or empty input matches nothing, which also stops the name search from matching
            // every screen.
            if (string.IsNullOrEmpty(keyOrName)) return null;
            var byKey = all.FirstOrDefault(x => string.Equals(x.Key, keyOrName, StringComparison.OrdinalIgnoreCase));
            if (byKey != null) return byKey;
            var byEdid = all.FirstOrDefault(x => string.Equals(x.EdidId, keyOrName, StringComparison.OrdinalIgnoreCase));
            if (byEdid != null) return byEdid;
            // A partial name match returns the first screen in list order, even when several names
            // contain the text.
            return all.FirstOrDefault(x => (x.Name ?? "").IndexOf(keyOrName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Match a plan's saved screen to a connected one by monitor key, falling
        // back to the model code when the key has changed. Two connected screens
        // of the same model leave the choice ambiguous, so that is refused.
        public static Monitor Match(List<Monitor> all, MonitorPlan plan)
        {
            var byKey = all.FirstOrDefault(m => string.Equals(m.Key, plan.Key, StringComparison.OrdinalIgnoreCase));
            if (byKey != null) return byKey;
            // The model code is compared case-sensitively here, unlike the key comparison above.
            var byModel = all.Where(m => m.EdidId == plan.EdidId).ToList();
            return byModel.Count == 1 ? byModel[0] : null;
        }

        public static List<MonitorPlan> Snapshot()
        {
            return List().Select(m => new MonitorPlan
            {
                Key = m.Key,
                EdidId = m.EdidId,
                Name = m.Label,
                Enabled = m.Active,
                Primary = m.Primary,
                X = m.X,
                Y = m.Y,
                Rotation = m.Rotation,
            }).ToList();
        }

        // Turn the chosen screens on and every other screen off, in one change.
        public static bool SetActive(ICollection<string> enabledKeys)
        {
            LastError = "";
            // Sending an empty set would switch every screen off, so it is rejected before any
            // query.
            if (enabledKeys.Count == 0) { LastError = "At least one screen must stay on."; return false; }

            Native.PATH_INFO[] paths;
            Native.MODE_INFO[] modes;
            Native.PATH_INFO[] active;
            Native.MODE_INFO[] activeModes;
            if (!Query(Native.QDC_ALL_PATHS, out paths, out modes) ||
                !Query(Native.QDC_ONLY_ACTIVE_PATHS, out active, out activeModes))
            { LastError = "Could not read the display layout."; return false; }

            var keyOf = new Dictionary<string, string>();
            // Identifies a target by adapter LUID and target ID; key() then caches its monitor
            // path so each target is looked up only once.
            Func<Native.PATH_INFO, string> tkey = p => p.Target.AdapterId.Low + ":" + p.Target.AdapterId.High + ":" + p.Target.Id;
            Func<Native.PATH_INFO, string> key = p =>
            {
                string k = tkey(p);
                string v;
                if (!keyOf.TryGetValue(k, out v))
                {
                    v = TargetName(p.Target.AdapterId, p.Target.Id).MonitorDevicePath ?? "";
                    keyOf[k] = v;
                }
                return v;
            };

            var wanted = new HashSet<string>(enabledKeys, StringComparer.OrdinalIgnoreCase);
            var keep = new List<Native.PATH_INFO>();
            var keepModes = new List<Native.MODE_INFO>();
            var usedSrc = new HashSet<string>();
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // One path per screen, from the active layout. A screen may appear
            // twice; taking both would duplicate that monitor.
            foreach (var activePath in active)
            {
                var p = activePath;
                string k = key(p);
                // Screens that were not asked for are left out of the supplied layout, which is
                // what switches them off.
                if (!wanted.Contains(k) || done.Contains(k)) continue;

                if (p.Source.ModeIdx < activeModes.Length)
                {
                    keepModes.Add(activeModes[p.Source.ModeIdx]);
                    // Modes are copied into a compact list, so each kept path's index is rewritten
                    // to its new position.
                    p.Source.ModeIdx = (uint)(keepModes.Count - 1);
                }
                else p.Source.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
                if (p.Target.ModeIdx < activeModes.Length)
                {
                    keepModes.Add(activeModes[p.Target.ModeIdx]);
                    p.Target.ModeIdx = (uint)(keepModes.Count - 1);
                }
                else p.Target.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;

                keep.Add(p);
                // Records the source so no newly enabled screen below is given the same source and
                // ends up cloned.
                usedSrc.Add(p.Source.AdapterId.Low + ":" + p.Source.AdapterId.High + ":" + p.Source.Id);
                done.Add(k);
            }

            // A chosen screen that had no active path is added with a fresh path.
            foreach (var anyPath in paths)
            {
                var p = anyPath;
                if (p.Target.TargetAvailable == 0) continue;
                string k = key(p);
                if (!wanted.Contains(k) || done.Contains(k)) continue;

                string s = p.Source.AdapterId.Low + ":" + p.Source.AdapterId.High + ":" + p.Source.Id;
                // A path whose source is already in use is skipped; another path for the same
                // screen may still use a free source.
                if (usedSrc.Contains(s)) continue;  // no free output on this GPU

                p.Flags |= Native.DISPLAYCONFIG_PATH_ACTIVE;
                p.Source.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
                p.Target.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
                if (p.Target.Rotation == 0) p.Target.Rotation = 1;   // identity
                if (p.Target.Scaling == 0) p.Target.Scaling = 1;     // identity
                // A zero refresh rate and invalid mode indexes leave Windows to choose the mode,
                // which SDC_ALLOW_CHANGES permits.
                p.Target.RefreshRate = new Native.RATIONAL();
                p.Target.ScanLineOrdering = 0;                       // unspecified
                keep.Add(p);
                usedSrc.Add(s);
                done.Add(k);
            }

            // Screens asked for but not placed; these are reported as a warning after a successful
            // apply.
            var notdone = wanted.Where(w => !done.Contains(w)).ToList();

            // Also covers keys that match no connected screen at all.
            if (keep.Count == 0)
            {
                LastError = "None of the chosen screens is connected.";
                return false;
            }

            const uint flags = Native.SDC_APPLY | Native.SDC_USE_SUPPLIED_DISPLAY_CONFIG |
                               Native.SDC_ALLOW_CHANGES | Native.SDC_SAVE_TO_DATABASE;

            var pathArr = keep.ToArray();
            var modeArr = keepModes.ToArray();
            // The mode count and array must match the compacted indexes set in the two loops
            // above.
            int rc = Native.SetDisplayConfig((uint)pathArr.Length, pathArr, (uint)modeArr.Length, modeArr, flags);

            if (rc != 0)
            {
                // A topology can include paths that have no mode attached.
                for (int i = 0; i < pathArr.Length; i++)
                {
                    pathArr[i].Source.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
                    pathArr[i].Target.ModeIdx = Native.DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
                }
                // The retry sends no modes at all, so Windows has to derive every mode for the
                // topology.
                rc = Native.SetDisplayConfig((uint)pathArr.Length, pathArr, 0, null, flags);
            }

            if (rc != 0)
            {
                LastError = "Windows refused the layout (code " + rc + ").";
                return false;
            }
            // Partial success still returns true; LastError then holds a warning rather than an
            // error.
            if (notdone.Count > 0)
                LastError = notdone.Count + " screen(s) could not be turned on (not connected or no free output).";
            return true;
        }

        // Move every screen to the saved position. Windows positions a screen by
        // the source mode its path points at, so rewrite the desktop coordinates
        // in that mode and apply the layout again.
        public static bool Arrange(string primaryKey, IList<MonitorPlan> plans)
        {
            LastError = "";
            Native.PATH_INFO[] paths;
            Native.MODE_INFO[] modes;
            if (!Query(Native.QDC_ONLY_ACTIVE_PATHS, out paths, out modes))
            { LastError = "Could not read the display layout."; return false; }

            // Key every path up front.
            var keys = paths.Select(p => TargetName(p.Target.AdapterId, p.Target.Id).MonitorDevicePath ?? "").ToArray();
            var connected = List();
            var posOf = new Dictionary<int, int[]>();

            for (int i = 0; i < paths.Length; i++)
            {
                // Paths without a valid source mode have no desktop position and are left
                // untouched.
                if (paths[i].Source.ModeIdx >= modes.Length) continue;
                var mode = modes[paths[i].Source.ModeIdx];

                int px = mode.X, py = mode.Y;
                MonitorPlan plan = null;
                if (plans != null)
                {
                    var mon = connected.FirstOrDefault(m => string.Equals(m.Key, keys[i], StringComparison.OrdinalIgnoreCase));
                    if (mon != null)
                        plan = plans.FirstOrDefault(pl => Match(connected, pl) == mon);
                }

                if (plan != null)
                {
                    px = plan.X;
                    py = plan.Y;
                    // Rotations outside 1 to 4 from a saved plan are ignored, which leaves the
                    // current rotation in place.
                    if (plan.Rotation >= 1 && plan.Rotation <= 4)
                        paths[i].Target.Rotation = plan.Rotation;
                }

                posOf[i] = new int[] { px, py };
            }

            // The primary monitor sits at the origin, and the rest go relative to
            // it. Arrange has to keep a monitor's offset from the primary, or it
            // drags the other screens off wherever it happens to stand.
            int primary = Array.FindIndex(keys, k => string.Equals(k, primaryKey, StringComparison.OrdinalIgnoreCase));
            // When primaryKey matches no active path, the plan's enabled primary screen is used
            // instead.
            if (primary < 0 && plans != null)
            {
                var pp = plans.FirstOrDefault(p => p.Primary && p.Enabled);
                if (pp != null)
                {
                    var pm = Match(connected, pp);
                    if (pm != null) primary = Array.FindIndex(keys, k => string.Equals(k, pm.Key, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Shifting every position by the primary's offset, e.g. primary at (1920,0) and
            // another at (0,0), gives (0,0) and (-1920,0).
            if (primary >= 0 && posOf.ContainsKey(primary))
            {
                int ox = posOf[primary][0], oy = posOf[primary][1];
                foreach (var key in posOf.Keys.ToList())
                    posOf[key] = new int[] { posOf[key][0] - ox, posOf[key][1] - oy };
            }

            foreach (var kv in posOf)
            {
                // Two paths sharing a source mode would both write to it, so the last one written
                // wins.
                uint idx = paths[kv.Key].Source.ModeIdx;
                modes[idx].X = kv.Value[0];
                modes[idx].Y = kv.Value[1];
            }

            const uint flags = Native.SDC_APPLY | Native.SDC_USE_SUPPLIED_DISPLAY_CONFIG |
                               Native.SDC_ALLOW_CHANGES | Native.SDC_SAVE_TO_DATABASE;
            int rc = Native.SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, flags);
            if (rc != 0)
            {
                LastError = "Windows refused the arrangement (code " + rc + ").";
                return false;
            }
            return true;
        }

        // Apply a saved plan: switch the screens named in it on and the rest off,
        // then put their position and orientation back.
        public static bool ApplyPlan(IList<MonitorPlan> plans)
        {
            var all = List();
            var keep = new List<string>();
            string primaryKey = null;

            foreach (var pl in plans.Where(p => p.Enabled))
            {
                var m = Match(all, pl);
                if (m == null) continue;
                keep.Add(m.Key);
                if (pl.Primary) primaryKey = m.Key;
            }

            // A monitor the plan leaves out stays on. Switching it off strands any
            // window that was parked there, off to one side, where it cannot be
            // seen or moved back without the keyboard.
            foreach (var m in all.Where(x => x.Active))
                if (!plans.Any(p => Match(all, p) == m)) keep.Add(m.Key);

            if (keep.Count == 0) { LastError = "None of the saved screens is connected."; return false; }

            // SetActive may leave a partial-success warning in LastError, which Arrange clears.
            if (!SetActive(keep)) return false;

            // Saved here so the warning survives a successful Arrange.
            var activationError = LastError;
            bool ok = Arrange(primaryKey, plans);
            if (ok) LastError = activationError;
            return ok;
        }

        // Turn every screen but this one off, then put this one at the origin and
        // make it primary.
        public static bool OnlyThis(string key)
        {
            if (!SetActive(new[] { key })) return false;
            // With no plans, positions are kept and only shifted so this screen lands at the
            // origin.
            return Arrange(key, null);
        }

        // Make a screen primary without changing the rest of the layout.
        public static bool MakePrimary(string key) { return Arrange(key, null); }

        // Put every screen but keepGdiName into standby over DDC/CI, leaving the
        // Windows layout as it is. Returns how many monitors took the command.
        public static int StandbyOthers(string keepGdiName)
        {
            int count = 0;
            // Returning true from the callback keeps the enumeration going even when one monitor
            // fails.
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate(IntPtr h, IntPtr hdc, ref Native.RECT r, IntPtr d)
            {
                var mi = new Native.MONITORINFOEX();
                mi.Size = Marshal.SizeOf(typeof(Native.MONITORINFOEX));
                if (!Native.GetMonitorInfo(h, ref mi)) return true;
                if (string.Equals(mi.DeviceName, keepGdiName, StringComparison.OrdinalIgnoreCase)) return true;

                uint n;
                if (!Native.GetNumberOfPhysicalMonitorsFromHMONITOR(h, out n) || n == 0) return true;
                var phys = new Native.PHYSICAL_MONITOR[n];
                if (!Native.GetPhysicalMonitorsFromHMONITOR(h, n, phys)) return true;

                foreach (var pm in phys)
                    if (Native.SetVCPFeature(pm.Handle, 0xD6, 4)) count++;   // 4 = standby
                // The physical monitor handles are released once the commands have been sent.
                Native.DestroyPhysicalMonitors(n, phys);
                return true;
            }, IntPtr.Zero);
            return count;
        }
    }
}
