using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace ProctorReady
{
    // A section of a guide: a titled list of items.
    public class GuideSection
    {
        public string id;
        public string title;
        public string kind;
        public List<GuideItem> items = new List<GuideItem>();
    }

    public class GuideItem
    {
        public string id;
        public string text;
        public string detail;                                    // extra line under the item
        /// <summary>
        /// A verbatim identifier, because "ref" is a C# keyword.
        /// </summary>
        public string @ref;
        public string check;
        public bool critical;
    }

    // A scheduled point on the day. 'at' is wall-clock time in the zone 'tz'
    // names; leave 'tz' empty to use the PC's zone.
    public class GuideDate
    {
        public string label;
        public string at;
        public string tz;
        public bool critical;

        // The instant this falls on, or null when the time will not parse or its zone cannot
        // place it.
        public DateTime? Utc()
        {
            DateTime t;
            // Only the exact form "yyyy-MM-dd HH:mm" is accepted, e.g. "2024-05-01 09:30"; any
            // other form returns null.
            if (!DateTime.TryParseExact(at, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                         DateTimeStyles.None, out t)) return null;
            try
            {
                // tz must be a Windows time zone ID that FindSystemTimeZoneById accepts.
                var z = string.IsNullOrEmpty(tz) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(tz);
                // A wall time that is invalid in the zone, such as one in a daylight-saving gap,
                // throws and falls into the catch.
                return TimeZoneInfo.ConvertTimeToUtc(t, z);
            }
            catch { return null; }
        }
    }

    public class GuideContact
    {
        public string label;
        public string value;                                     // a phone number, email, or URL
        public string note;
    }

    public class GuideLink
    {
        public string title;
        public string url;
    }

    public class Guide
    {
        public string id;
        public string title;
        public string summary;
        public string extends;
        public bool hidden;
        /// <summary>
        /// Set by the loader rather than read from the guide file, so its casing differs from the
        /// serialized fields.
        /// </summary>
        public string File;                                      // where it was loaded from
        public override string ToString() { return title; }
        public List<GuideLink> sources = new List<GuideLink>();
        public List<GuideContact> support = new List<GuideContact>();
        public List<string> checks = new List<string>();
        public List<GuideDate> dates = new List<GuideDate>();    // scheduled points
        public List<GuideSection> sections = new List<GuideSection>();
    }
}
