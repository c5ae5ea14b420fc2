using System;
using System.IO;
using System.Text;
using System.Threading;

namespace CyteVo.Licensing {

    /// <summary>
    /// May this driver work? Yes while it is licensed or its trial runs.
    ///
    /// The trial runs 30 days from the first start of the product on this
    /// processor. That start is written, the first time none is found, to
    /// one file per product in the same two folders as the log; the first
    /// one that can be read counts. A file that is there but cannot be
    /// read as a start counts as a trial that has ended.
    ///
    /// Checked at Start and then every hour. Nothing in this file throws.
    /// </summary>
    public sealed class FfGate : IDisposable {

        private const string Folder = "tr";
        private const int TrialDays = 30;
        private static readonly TimeSpan Every = TimeSpan.FromHours(1);

        private readonly int _product;
        private readonly Action _changed;
        private readonly string _driver;
        private readonly object _lock = new object();
        private Timer _timer;
        private bool _checked;
        private volatile bool _allowed;

        public FfGate(int product, Action changed, string driver)
        {
            _product = product;
            _changed = changed;
            _driver = driver;
        }

        /// <summary>False until the first check.</summary>
        public bool Allowed { get { return _allowed; } }

        public void Start()
        {
            Check();
            try
            {
                lock (_lock)
                {
                    if (_timer == null) { _timer = new Timer(delegate(object o) { Check(); }, null, Every, Every); }
                }
            }
            catch (Exception) { }
        }

        private void Check()
        {
            try
            {
                bool licensed = FfLicense.Licensed(_product);
                TimeSpan left = TrialStart().AddDays(TrialDays) - DateTime.UtcNow;
                bool allowed = licensed || left > TimeSpan.Zero;
                string status = licensed ? "licensed"
                    : allowed ? "trial, " + Math.Ceiling(left.TotalDays) + " days left"
                    : "trial ended";

                FfWake.Present(_product, licensed, typeof(FfGate).Assembly.GetName().Version.ToString(), status);

                // The first check always counts as a change, so the driver
                // hears how it starts.
                bool changed;
                lock (_lock)
                {
                    changed = !_checked || allowed != _allowed;
                    _checked = true;
                    _allowed = allowed;
                }
                if (!changed) { return; }

                FfLog.Write(_product, _driver, "Licence: " + status);
                if (_changed != null) { _changed(); }
            }
            catch (Exception) { }
        }

        private DateTime TrialStart()
        {
            bool found = false;
            foreach (string dir in FfWake.Dirs)
            {
                try
                {
                    string file = Path.Combine(Path.Combine(dir, Folder), _product + ".dat");
                    if (!File.Exists(file)) { continue; }
                    found = true;

                    long ticks;
                    if (long.TryParse(File.ReadAllText(file).Trim(), out ticks))
                    { return new DateTime(ticks, DateTimeKind.Utc); }
                }
                catch (Exception) { }
            }
            if (found) { return DateTime.MinValue; }

            DateTime now = DateTime.UtcNow;
            foreach (string dir in FfWake.Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, Folder);
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, _product + ".dat"), now.Ticks.ToString(), Encoding.ASCII);
                }
                catch (Exception) { }
            }
            return now;
        }

        public void Dispose()
        {
            try
            {
                lock (_lock)
                {
                    if (_timer != null) { _timer.Dispose(); _timer = null; }
                }
            }
            catch (Exception) { }
        }
    }
}
