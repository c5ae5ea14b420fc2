/*
 * Detects a version change across restarts by comparing the running version with one stored per
 * product in a small file, mirrored in two cache folders. A change stores the new version with the
 * time of the change and logs it through FfLog. For the next hour each Check returns a notice
 * line, and after that an empty string. Reading stops at the first folder that holds a readable
 * file, while Save writes to both.
 */
using System;
using System.IO;
using System.Text;

namespace CyteVo.Licensing {

    /// <summary>
    /// Did this driver just get updated?
    ///
    /// We mark the moment a driver's version changes, and for an hour
    /// afterwards hand back a line telling the tech to check its settings.
    ///
    /// The file holds the version and the UTC ticks of the change
    /// ("0" for none). Same two folders as the log; the first one that
    /// can be read is used.
    /// </summary>
    internal static class FfUpdate {

        private static readonly string[] Dirs = new string[]
            { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };

        private const string Folder = "ud";

        private const int NoticeMinutes = 60;

        /// <summary>
        /// Called once, at the top of each driver's controller.
        /// Returns a line for the tech, or nothing.
        /// </summary>
        public static string Check(int product, string driver, string version)
        {
            string seen = null;
            DateTime changedAt = DateTime.MinValue;

            foreach (string dir in Dirs)
            {
                try
                {
                    string file = Path.Combine(Path.Combine(dir, Folder), product + ".dat");
                    if (!File.Exists(file)) { continue; }

                    string[] lines = File.ReadAllLines(file);
                    // Line one is the version and line two the change ticks. A "0" or unparsable
                    // second line leaves changedAt at MinValue, which means no notice.
                    if (lines.Length > 0) { seen = lines[0].Trim(); }

                    long ticks;
                    if (lines.Length > 1 && long.TryParse(lines[1].Trim(), out ticks))
                    { changedAt = new DateTime(ticks, DateTimeKind.Utc); }
                    // Stops after the first file that exists and reads without error, so the
                    // second folder is used only when the first has no readable file.
                    break;
                }
                catch (Exception) { }
            }

            if (seen == null)
            {
                // The first run of this driver on this processor. Say
                // nothing, and record it so the next boot can tell a
                // change from here.
                Save(product, version, DateTime.MinValue);
                FfLog.Write(product, driver, "First run of version " + version);
                return "";
            }

            // For example, stored 1.2 and running 1.3 stores the current time, and the notice
            // shows for 60 minutes. A restart inside that hour finds matching versions and takes
            // changedAt from the file, so the notice still shows.
            if (seen != version)
            {
                changedAt = DateTime.UtcNow;
                Save(product, version, changedAt);
                FfLog.Write(product, driver, "Driver updated from version " + seen + " to " + version);
            }

            if (changedAt != DateTime.MinValue
                && (DateTime.UtcNow - changedAt) < TimeSpan.FromMinutes(NoticeMinutes))
            {
                return "Driver updated to version " + version
                     + ". Open its settings to check them. If anything looks wrong, restart the processor.";
            }

            return "";
        }

        /// <summary>
        /// Writes both folders so either can serve the next Check; the time is written as decimal
        /// ticks, with "0" standing for no change.
        /// </summary>
        private static void Save(int product, string version, DateTime changedAt)
        {
            string body = version + "\n" + (changedAt == DateTime.MinValue ? "0" : changedAt.Ticks.ToString()) + "\n";
            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, Folder);
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, product + ".dat"), body, Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }
    }
}
