using System.Collections.Generic;

namespace ProctorReady
{
    public enum CheckState { Checking, Pass, Warn, Fail, Pending, Excluded, Info }
    public enum CameraState { Ok, Disabled, Error }

    public class CheckResult
    {
        public string Id;
        public string Category;
        public string Title;
        public CheckState State;
        public string Detail;
        public string FixLabel;
        public string Fix;
    }

    // Everything Camera.Read gets in one pass.
    public class CameraSnapshot
    {
        public List<CameraDevice> Cameras;
        public bool CamerasFailed;
        // The friendly name of the first video source Media Foundation reports.
        public string BrowserPick;
        public bool BrowserPickFailed;
        /// <summary>
        /// Null when the machine-wide switch could not be read; true also when it has no value at
        /// all.
        /// </summary>
        public bool? Access;
        public List<string> ManagerApps;
        public bool ManagerAppsFailed;
        public bool? Apps;
        public bool? DesktopApps;
        /// <summary>
        /// Packaged app key names and desktop executable file names, mixed in one list.
        /// </summary>
        public List<string> InUse;
        public bool InUseFailed;
    }

    public class CameraDevice
    {
        public string Name;
        public string DeviceId;
        public int ErrorCode;
        public CameraState State;
        public bool Virtual;
        // True on the camera whose name matches the first video source Media Foundation enumerates.
        public bool BrowserDefault;
    }
}
