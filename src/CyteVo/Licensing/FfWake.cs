/*
 * Lets drivers on one processor exchange small files kept in two cache folders. It covers a wake
 * request, the acknowledgement with how long to stay at the quick rate, one presence file per
 * product, and a time beat tied to the processor's MAC. Each record is a pipe-separated line with
 * a fixed prefix, written to both folders. Readers check both folders and take the newest valid
 * copy, so one folder failing or holding an old copy does not change the answer. Clean keeps pipes
 * and line breaks out of free-text fields so the split stays aligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyteVo.Licensing {
    /// <summary>
    /// Small files the drivers on one processor share: a request to be
    /// woken, the answer to it, one presence file per driver, and a
    /// liveness beat.
    ///
    /// Nothing in this file throws. A failed write or read is skipped.
    /// </summary>
    public sealed class WakeRequest {
        /// <summary>UtcNow.Ticks when it was written.</summary>
        public long Ticks;
        public string Driver = ""; }

    /// <summary>
    /// The answer to a wake request.
    /// </summary>
    public sealed class WakeAck {
        /// <summary>The request this answers, so an old one cannot
        /// be mistaken for it.</summary>
        public long RequestTicks;
        /// <summary>When it was seen.</summary>
        public long SeenTicks;
        /// <summary>Until when the driver carries on at the quick
        /// rate.</summary>
        public long FastUntilTicks; }

    /// <summary>
    /// One of our drivers, as it last presented itself: which product
    /// it is and whether it is licensed.
    /// </summary>
    public sealed class PresentDriver {
        public int Product;
        public bool Licensed;
        /// <summary>
        /// UtcNow.Ticks at the last Present call; ReadPresent uses it both for the age limit and to
        /// choose between copies.
        /// </summary>
        public long Ticks;
        /// <summary>
        /// "" for a driver that does not send it.
        /// </summary>
        public string Version = "";
        /// <summary>
        /// What the driver is going through right now, "" for a driver
        /// that does not send it.
        /// </summary>
        public string Status = ""; }

    public static class FfWake {
        /// <summary>
        /// Each of these sits directly in a cache folder, one per folder, so a newer request or ack
        /// replaces the older one.
        /// </summary>
        private const string WakeFile = "ix_a413.dat";
        private const string AckFile = "ix_b7d2.dat";
        private const string PresentFolder = "px";
        // The liveness beat, in a file of its own.
        private const string BeatFile = "ix_7f3a.dat";

        /// ================================================================
        ///  Who is here?
        ///
        ///  One file per driver, named for its product, so no file has a
        ///  second writer. Reading takes the newest copy of each.
        /// ================================================================
        public static void Present(int product, bool licensed)
        {
            // Writes empty version and status fields, which ReadPresent returns as "", the same as
            // for a driver that never sends them.
            Present(product, licensed, "", "");
        }

        /// <summary>
        /// Says which version this driver is, whether it is licensed,
        /// and what it is going through right now.
        /// </summary>
        public static void Present(int product, bool licensed, string version, string status)
        {
            // For example, product 12 licensed gives
            // FF-PRES|12|licensed|<ticks>|<version>|<status>. Any third field other than licensed
            // reads back as not licensed.
            string line = "FF-PRES|" + product + "|" + (licensed ? "licensed" : "trial") + "|"
                        + DateTime.UtcNow.Ticks + "|" + Clean(version) + "|" + Clean(status);

            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, PresentFolder);
                    Directory.CreateDirectory(folder);
                    // Each write replaces the whole file, so it only ever holds the latest
                    // presence of that product.
                    File.WriteAllText(Path.Combine(folder, product + ".dat"), line, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// What is on this processor, except anything not seen
        /// for longer than maxAge.
        /// </summary>
        public static List<PresentDriver> ReadPresent(TimeSpan maxAge)
        {
            Dictionary<int, PresentDriver> best = new Dictionary<int, PresentDriver>();

            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, PresentFolder);
                    if (!Directory.Exists(folder)) { continue; }

                    foreach (string f in Directory.GetFiles(folder, "*.dat"))
                    {
                        try
                        {
                            // Fields 4 and 5 are optional, so four-field lines still read; an
                            // unparsable product or time skips the file.
                            string[] p = File.ReadAllText(f).Trim().Split(new char[] { '|' });
                            int product;
                            long ticks;
                            if (p.Length < 4 || p[0] != "FF-PRES"
                                || !int.TryParse(p[1], out product) || !long.TryParse(p[3], out ticks)) { continue; }

                            // Age comes from the time inside the file, not the file's write time.
                            // With maxAge of 10 minutes, a driver last heard 11 minutes ago is
                            // dropped, while a future time gives a negative age and is kept.
                            if ((DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)) > maxAge) { continue; }

                            // Same driver found in both dirs, or a stale
                            // copy alongside a fresher one. Take the newest.
                            PresentDriver existing;
                            // Using >= keeps the copy found first when the two times are equal.
                            if (best.TryGetValue(product, out existing) && existing.Ticks >= ticks) { continue; }

                            PresentDriver pd = new PresentDriver();
                            pd.Product = product;
                            pd.Licensed = (p[2] == "licensed");
                            pd.Ticks = ticks;
                            if (p.Length > 4) { pd.Version = p[4]; }
                            if (p.Length > 5) { pd.Status = p[5]; }
                            best[product] = pd;
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }

            return new List<PresentDriver>(best.Values);
        }

        /// ================================================================
        ///  The liveness beat.
        ///
        ///  The time is masked with a value derived from the processor's
        ///  MAC and followed by a short SHA-256 check, so a beat is only
        ///  accepted on the processor that wrote it.
        /// ================================================================
        private static readonly string[] BeatDirs = new string[]
            { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };

        // At most one beat every 50 seconds.
        private static DateTime _lastBeat = DateTime.MinValue;

        /// <summary>
        /// Says we were alive at (roughly) now.
        /// </summary>
        public static void Beat()
        {
            DateTime now = DateTime.UtcNow;
            // Calls within 50 seconds of the last written beat return at once; a caller looping
            // every 10 s writes on every fifth call.
            if ((now - _lastBeat) < TimeSpan.FromSeconds(50)) { return; }

            string mac = FfLicense.ProcessorMac();
            // Without the MAC there is nothing to key the beat to, so
            // none is written.
            if (string.IsNullOrEmpty(mac)) { return; }

            _lastBeat = now;
            
            string enc = BeatEncode(now.Ticks, mac);
            foreach (string dir in BeatDirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, BeatFile), enc, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        private static byte[] BeatHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            { return sha.ComputeHash(Encoding.ASCII.GetBytes(text)); }
        }

        private static string BeatEncode(long ticks, string mac)
        {
            // The first 8 bytes of SHA-256 over "k1|" plus the MAC are read as a long and XORed
            // into the ticks. The result is 16 lowercase hex digits followed by 4 hex digits from
            // the first two bytes of SHA-256 over "c1|", the body, "|" and the MAC, 20 characters
            // in all.
            long mask = BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            string body = (ticks ^ mask).ToString("x16");
            byte[] tag = BeatHash("c1|" + body + "|" + mac);
            return body + tag[0].ToString("x2") + tag[1].ToString("x2");
        }

        /// <summary>
        /// The text must be exactly 20 characters, and its last 4 must equal the tag recomputed
        /// with this MAC. XORing the same mask again restores the ticks.
        /// </summary>
        private static bool BeatDecode(string text, string mac, out long ticks)
        {
            ticks = 0;
            text = (text ?? "").Trim();
            if (text.Length != 20) { return false; }

            string body = text.Substring(0, 16);
            byte[] tag = BeatHash("c1|" + body + "|" + mac);
            // The comparison is exact and case-sensitive, so uppercase hex does not match the
            // lowercase tag.
            if (text.Substring(16) != tag[0].ToString("x2") + tag[1].ToString("x2")) { return false; }

            long raw;
            // HexNumber reads the 16 digits as a two's-complement long, so a body with the top bit
            // set comes back as the same negative value that was written.
            if (!long.TryParse(body, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out raw)) { return false; }

            ticks = raw ^ BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            return true;
        }

        /// <summary>
        /// Is a manager of ours known to be running on this processor?
        ///
        /// True only for a beat written on this processor, not from more
        /// than five minutes in the future, and no older than maxAge.
        /// </summary>
        public static bool ManagerAlive(TimeSpan maxAge)
        {
            DateTime now = DateTime.UtcNow;
            string mac = FfLicense.ProcessorMac();

            // Without the MAC no beat can be checked.
            if (string.IsNullOrEmpty(mac)) { return false; }

            foreach (string dir in BeatDirs)
            {
                try
                {
                    string path = Path.Combine(dir, BeatFile);
                    if (!File.Exists(path)) { continue; }

                    long ticks;
                    if (!BeatDecode(File.ReadAllText(path), mac, out ticks)) { continue; }
                    // The XOR can yield any long, so values outside DateTime's range are skipped
                    // before the constructor would throw.
                    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) { continue; }

                    // A beat from too far in the future is not believed.
                    DateTime beat = new DateTime(ticks, DateTimeKind.Utc);
                    if (beat > now.AddMinutes(5)) { continue; }

                    // Folders are tried in order and the first fresh beat answers true; a stale or
                    // unreadable file in one folder does not block the other.
                    if ((now - beat) <= maxAge) { return true; }
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Request returns one result per entry, in this order.
        /// </summary>
        public static readonly string[] Dirs = new string[]
            { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };

        // ================================================================
        //  The wake request.
        //
        //  Written to each folder and read back, and the result for each
        //  folder is returned.
        // ================================================================
        public static string[] Request(string driver)
        {
            string bare = Clean(driver);
            string line = "FF-WAKE|" + bare + "|" + DateTime.UtcNow.Ticks;

            string[] result = new string[Dirs.Length];
            for (int i = 0; i < Dirs.Length; i++)
            {
                try
                {
                    Directory.CreateDirectory(Dirs[i]);
                    string path = Path.Combine(Dirs[i], WakeFile);
                    File.WriteAllText(path, line, Encoding.ASCII);

                    // Each folder gets its own message, for example "written and read back OK" for
                    // one and "FAILED UnauthorizedAccessException" for the other.
                    result[i] = File.ReadAllText(path).Trim() == line
                        ? "written and read back OK" : "written but read back differs";
                }
                catch (Exception e) { result[i] = "FAILED " + e.GetType().Name; }
            }
            return result;
        }

        /// <summary>
        /// The newest wake request, or null if there is none.
        /// </summary>
        public static WakeRequest ReadRequest()
        {
            // Keeps the copy with the highest ticks across the folders, so an old request left in
            // one folder loses to a newer one in the other; malformed files are skipped.
            WakeRequest newest = null;

            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, WakeFile);
                    if (!File.Exists(path)) { continue; }

                    string[] p = File.ReadAllText(path).Trim().Split(new char[] { '|' });
                    long ticks;
                    if (p.Length < 3 || p[0] != "FF-WAKE" || !long.TryParse(p[2], out ticks)) { continue; }

                    if (newest == null || ticks > newest.Ticks)
                    {
                        newest = new WakeRequest();
                        newest.Driver = p[1];
                        newest.Ticks = ticks;
                    }
                }
                catch (Exception) { }
            }
            return newest;
        }

        /// <summary>
        /// The request's ticks are echoed so a reader can match this ack to its request. The middle
        /// field is the time of writing, which ReadAck uses to pick the newest copy.
        /// </summary>
        public static void WriteAck(long requestTicks, DateTime fastUntilUtc)
        {
            string line = "FF-ACK|" + requestTicks + "|" + DateTime.UtcNow.Ticks
                        + "|" + fastUntilUtc.Ticks;
            foreach (string dir in Dirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, AckFile), line, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        public static WakeAck ReadAck()
        {
            WakeAck newest = null;

            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, AckFile);
                    if (!File.Exists(path)) { continue; }

                    string[] p = File.ReadAllText(path).Trim().Split(new char[] { '|' });
                    long req, seen, fast;
                    if (p.Length < 4 || p[0] != "FF-ACK"
                        || !long.TryParse(p[1], out req)
                        || !long.TryParse(p[2], out seen)
                        || !long.TryParse(p[3], out fast)) { continue; }

                    // Chosen by when the ack was written, not by which request it answers.
                    if (newest == null || seen > newest.SeenTicks)
                    {
                        newest = new WakeAck();
                        newest.RequestTicks = req;
                        newest.SeenTicks = seen;
                        newest.FastUntilTicks = fast;
                    }
                }
                catch (Exception) { }
            }
            return newest;
        }

        /// <summary>
        /// Null becomes "driver", and pipes and line breaks become spaces so a value can never add
        /// fields; for example, "a|b" is stored as "a b".
        /// </summary>
        private static string Clean(string s)
        {
            if (s == null) { return "driver"; }
            return s.Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
