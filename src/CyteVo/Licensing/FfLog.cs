/*
 * Appends timestamped one-line messages per product to a log file in each of two cache folders,
 * and reads the tails back for display. A file is cut to its last 200 lines once it passes 40000
 * bytes. Write drops a message identical to the previous one for the same product within a minute.
 * Connection queues a Write on the thread pool that adds whether a public web endpoint answers,
 * and that answer is cached for five minutes. Shared state sits behind one lock, and every public
 * method except InternetState catches its own failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace CyteVo.Licensing {

    /// <summary>
    /// A little log of what each driver has been doing, so a tech can
    /// see why a driver is behaving the way it is.
    ///
    /// One file per driver. Once a file grows past its limit it is cut
    /// back to the last couple of hundred lines. It is never allowed to
    /// throw, because it must not be able to stop the driver from
    /// starting.
    /// </summary>
    ///
    public static class FfLog {

        /// <summary>
        /// Every line goes to both folders. Either folder may be missing or not writable, and a
        /// failure in one does not stop the other.
        /// </summary>
        private static readonly string[] Dirs = new string[]
            { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };

        private const string Folder = "lg";
        private const int KeepLines = 200;

        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by product number rather than driver name, so drivers with the same product share
        /// both the duplicate check and the file.
        /// </summary>
        private static readonly Dictionary<int, string> LastText = new Dictionary<int, string>();
        private static readonly Dictionary<int, DateTime> LastTime = new Dictionary<int, DateTime>();

        /// <summary>
        /// Writes one line, stamped in UTC.
        /// </summary>
        public static void Write(int product, string driver, string text)
        {
            try
            {
                // Line breaks become spaces so that one call is always one line, which the
                // trimming and ReadAll rely on. Text over 400 characters is cut to 400 plus "...".
                string t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (t.Length > 400) { t = t.Substring(0, 400) + "..."; }
                DateTime now = DateTime.UtcNow;

                lock (Gate)
                {
                    // The same line again within a minute is written once.
                    string last;
                    DateTime when;
                    // Only the previous text for that product counts, so A, B, A within a minute
                    // writes all three. A suppressed repeat does not reset the time, so a message
                    // repeated every 30 s is still written once a minute.
                    if (LastText.TryGetValue(product, out last) && last == t
                        && LastTime.TryGetValue(product, out when) && (now - when) < TimeSpan.FromMinutes(1))
                    { return; }

                    LastText[product] = t;
                    LastTime[product] = now;

                    string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " UTC | "
                        + (driver ?? "driver") + " | " + t;

                    foreach (string dir in Dirs)
                    {
                        try
                        {
                            string folder = Path.Combine(dir, Folder);
                            Directory.CreateDirectory(folder);
                            string file = Path.Combine(folder, product + ".dat");

                            File.AppendAllText(file, line + "\n", Encoding.UTF8);

                            FileInfo fi = new FileInfo(file);
                            // The trim runs after the append, so the newest line is always kept;
                            // for example, a 600-line file over the limit keeps its last 200
                            // lines.
                            if (fi.Length > 40000L)
                            {
                                string[] all = File.ReadAllLines(file);
                                int from = Math.Max(0, all.Length - KeepLines);
                                List<string> keep = new List<string>();
                                for (int i = from; i < all.Length; i++) { keep.Add(all[i]); }
                                File.WriteAllLines(file, keep.ToArray(), Encoding.UTF8);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        // ================================================================
        //  A connection problem, logged together with whether the internet
        //  is reachable at all, so a network problem can be told apart
        //  from a failing service.
        // ================================================================
        public static void Connection(int product, string driver, string what, string detail)
        {
            // The check itself uses the network. Never on the driver's
            // own thread.
            try
            {
                // The line is written only when the check has finished, so it can land in the file
                // after lines written later by the caller.
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    Write(product, driver, "CONNECTION PROBLEM: " + what + ": " + detail
                        + " | internet: " + InternetState());
                });
            }
            catch (Exception) { }
        }

        private static DateTime _netAt = DateTime.MinValue;
        private static string _net = "";

        /// <summary>
        /// The lock is released during the request, so two callers with a stale cache may both make
        /// it; the answer stored last wins. An empty _net means no check has run yet.
        /// </summary>
        public static string InternetState()
        {
            // Cached for five minutes, so a failing driver is not making
            // a round trip every time.
            lock (Gate)
            {
                if (_net.Length > 0 && (DateTime.UtcNow - _netAt) < TimeSpan.FromMinutes(5))
                { return _net; }
            }
            string answer;
            try
            {
                System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                    "https://www.cloudflare.com/cdn-cgi/trace");
                // The body is never read. A status that makes GetResponse throw, such as 500, is
                // reported as not reachable with WebException.
                r.Timeout = 6000;
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)r.GetResponse())
                { answer = "reachable"; }
            }
            catch (Exception e)
            {
                // The type, not just "failed", so a name resolution failure,
                // a trust failure and a timeout can be told apart.
                answer = "NOT reachable (" + e.GetType().Name + ")";
            }
            lock (Gate) { _net = answer; _netAt = DateTime.UtcNow; }
            return answer;
        }

        /// <summary>What every driver has been up to, for the tool to show.</summary>
        public static Dictionary<int, List<string>> ReadAll(int tail)
        {
            Dictionary<int, List<string>> result = new Dictionary<int, List<string>>();

            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, Folder);
                    if (!Directory.Exists(folder)) { continue; }

                    foreach (string f in Directory.GetFiles(folder, "*.dat"))
                    {
                        int product;
                        // A file whose name is not a number is ignored.
                        if (!int.TryParse(Path.GetFileNameWithoutExtension(f), out product)) { continue; }

                        string[] all = File.ReadAllLines(f);
                        List<string> lines = new List<string>();
                        for (int i = Math.Max(0, all.Length - tail); i < all.Length; i++) { lines.Add(all[i]); }

                        // Same driver on both caches. Take the longer one.
                        List<string> existing;
                        if (!result.TryGetValue(product, out existing) || lines.Count > existing.Count)
                        { result[product] = lines; }
                    }
                }
                catch (Exception) { }
            }
            return result;
        }
    }
}
