/*
 * Bridges Home Assistant lights into a Crestron driver. The entry point builds an HaPlatform and
 * wraps it in a configurable entity and a dispatching controller. HaClient makes blocking REST
 * calls that end in an HaResult, or parses /api/states into HaState records, and the two light
 * entities turn those records into Crestron property values. Commands go the other way: an entity
 * first updates its own state, then hands the entity id, the service domain and the service name
 * to an HaCommandSink. An entity raises property notifications only after MarkAttached, so changes
 * applied before that are stored silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace CalroRix
{

    // =========================================================================
    //  EntryPoint — standard Crestron three-class controller pattern.
    // =========================================================================
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        /// <summary>
        /// The platform is created first because the entity takes its ControllerId and
        /// ConfigurationController, and the same creation args go to both the platform and the
        /// dispatching controller.
        /// </summary>
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            DriverImplementationResources impl = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
            HaPlatform platform = new HaPlatform(args, impl);

            ConfigurableDriverEntity entity = new ConfigurableDriverEntity(
                platform.ControllerId, platform, platform.ConfigurationController);

            return new DispatchingDeviceController(entity, args, null);
        }
    }

    // =========================================================================
    //  Minimal HTTP/1.1 client for the Home Assistant REST API.
    //
    //  Deliberately simple and blocking: every call is made on the request
    //  worker thread inside HaPlatform, never on the driver's main thread, so
    //  a slow or dead HA server can only ever stall the one worker thread.
    //
    //  TLS: the server's certificate must be valid for its host, so the
    //  token is never handed to a server that nothing vouches for.
    // =========================================================================
    internal sealed class HaResult
    {
        /// <summary>
        /// True only when GetResponse returned a 2xx status; an error status caught from a
        /// WebException always leaves it false.
        /// </summary>
        public bool Ok;
        public int Status;     // 0 = could not connect at all
        /// <summary>
        /// Holds the response text for both success and HTTP error statuses, and is "" when reading
        /// the stream failed.
        /// </summary>
        public string Body;
        /// <summary>
        /// Null when GetResponse returned normally; otherwise "HTTP &lt;status&gt;" for an error
        /// status, or the exception message when no response came back.
        /// </summary>
        public string Error;

        /// <summary>
        /// Status stays 0 for every exception other than a WebException carrying a response, so
        /// timeouts, name resolution errors and a rejected certificate all count as unreachable.
        /// </summary>
        public bool Unreachable { get { return Status == 0; } }
        /// <summary>
        /// 401 and 403 are treated alike, so either status reads the same to callers.
        /// </summary>
        public bool Unauthorized { get { return Status == 401 || Status == 403; } }
    }

    /// <summary>
    /// One entity as returned by /api/states, built by HaClient.FromObject, which only creates it
    /// when entity_id is non-empty.
    /// </summary>
    internal sealed class HaState
    {
        public string EntityId;
        public string State;
        public string Name;
        /// <summary>
        /// Set when supported_color_modes lists any mode other than onoff; without that list it
        /// stays false.
        /// </summary>
        public bool Dimmable;
        /// <summary>
        /// The raw 0-255 brightness attribute, or 0 when the attribute is absent.
        /// </summary>
        public int Brightness;

        // Everything the entity reports about itself, handed over untouched,
        // so any attribute can be read without a field for each.
        public object Attributes;

        /// <summary>
        /// Never returns null, because a null from MiniJson.GetString becomes "".
        /// </summary>
        public string Attr(string key) { return MiniJson.GetString(Attributes, key) ?? ""; }
        public int AttrInt(string key, int fallback) { return MiniJson.GetInt(Attributes, key, fallback); }

        /// <summary>
        /// Keeps only non-empty string items, so numbers, nulls and empty strings in the array are
        /// dropped. A missing array gives an empty list rather than null.
        /// </summary>
        public List<string> AttrList(string key)
        {
            List<string> r = new List<string>();
            List<object> raw = MiniJson.GetArray(Attributes, key);
            if (raw != null)
            {
                foreach (object o in raw)
                {
                    string s = o as string;
                    if (!string.IsNullOrEmpty(s)) { r.Add(s); }
                }
            }
            return r;
        }

        /// <summary>
        /// Only the word unavailable, in any letter case, counts; every other state, including
        /// unknown, is not treated as unavailable here.
        /// </summary>
        public bool Unavailable { get { return string.Equals(State, "unavailable", StringComparison.OrdinalIgnoreCase); } }

        public string Domain
        {
            get
            {
                // Takes the part before the first dot, so light.kitchen gives light; an id without
                // a dot gives "".
                int dot = EntityId.IndexOf('.');
                return dot < 0 ? "" : EntityId.Substring(0, dot);
            }
        }
        /// <summary>
        /// Any state other than on, such as off or unavailable, reads as false.
        /// </summary>
        public bool IsOn { get { return string.Equals(State, "on", StringComparison.OrdinalIgnoreCase); } }
    }

    /// <summary>
    /// Connection details are fixed at construction, and every call builds a fresh HttpWebRequest,
    /// so calls share no connection state.
    /// </summary>
    internal sealed class HaClient
    {
        /// <summary>
        /// Used both for getting the response and for each stream read or write, so a stalled body
        /// also fails after ten seconds instead of hanging.
        /// </summary>
        private const int TimeoutMs = 10000;

        private readonly string _baseUrl;
        private readonly string _token;

        public HaClient(string host, int port, bool https, string token)
        {
            Host = host;
            Port = port;
            Https = https;
            _token = token;
            _baseUrl = (https ? "https://" : "http://") + host + ":" + port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool Https { get; private set; }
        public string Token { get { return _token; } }

        /// <summary>
        /// Never throws: every failure becomes an HaResult, with Status 0 when no HTTP response
        /// arrived, so callers branch on the result fields instead of catching exceptions.
        /// </summary>
        private HaResult Send(string method, string path, string body)
        {
            HaResult r = new HaResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
                req.Method = method;
                req.Accept = "application/json";
                req.Headers["Authorization"] = "Bearer " + _token;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                // With KeepAlive off, the connection is closed after each response, so nothing
                // carries over from one call to the next.
                req.KeepAlive = false;

                if (Https)
                {
                    // Only a certificate that is valid for the host is accepted.
                    req.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                    {
                        // Any policy error, such as a name mismatch, an untrusted chain or no
                        // certificate, fails the request with no response, so it ends up with
                        // Status 0 and counts as unreachable.
                        return errors == SslPolicyErrors.None;
                    };
                }

                // A null body, as in every GET here, sends no content type or length.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json";
                    // The length is the UTF-8 byte count rather than the string length, so service
                    // data with non-ASCII text is framed correctly.
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    r.Status = (int)resp.StatusCode;
                    r.Body = Read(resp);
                    // Ok is decided from the status only on this path; the catch branches below
                    // never set it.
                    r.Ok = r.Status >= 200 && r.Status < 300;
                }
            }
            catch (WebException e)
            {
                // An HTTP error status still comes with the response. Hand its
                // status and body back to the caller; with no response at all
                // the server could not be reached.
                HttpWebResponse errored = e.Response as HttpWebResponse;
                // An error status such as 401 arrives here with its response, so Status stays
                // non-zero and Unauthorized can tell a rejected token from a server that cannot be
                // reached.
                if (errored != null)
                {
                    r.Status = (int)errored.StatusCode;
                    r.Body = Read(errored);
                    r.Error = "HTTP " + r.Status;
                }
                else
                {
                    r.Status = 0;
                    r.Error = e.Message;
                }
            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Error = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns "" if the stream cannot be read, so a broken body never turns a received status
        /// into an unreachable result.
        /// </summary>
        private static string Read(HttpWebResponse resp)
        {
            try
            {
                using (Stream s = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Returns the whole result, so callers can tell unreachable, unauthorized and OK apart.
        /// </summary>
        public HaResult Ping() { return Send("GET", "/api/", null); }

        /// <summary>
        /// Returns null on any failure, whether transport, status, parse or a root that is not an
        /// array. On success it returns a list, possibly empty. The return value alone cannot tell
        /// the different failures apart.
        /// </summary>
        public List<HaState> GetStates()
        {
            HaResult r = Send("GET", "/api/states", null);
            if (!r.Ok) { return null; }

            object root;
            try { root = MiniJson.Parse(r.Body); }
            catch (Exception) { return null; }

            List<object> items = MiniJson.AsArray(root);
            if (items == null) { return null; }

            List<HaState> result = new List<HaState>();
            // An item without an entity_id is skipped instead of failing the whole list.
            foreach (object obj in items)
            {
                HaState s = FromObject(obj);
                if (s != null) { result.Add(s); }
            }
            return result;
        }

        /// <summary>
        /// Returns null when entity_id is missing or empty. Otherwise a missing friendly_name falls
        /// back to the id, so light.porch is named light.porch.
        /// </summary>
        public static HaState FromObject(object o)
        {
            string entityId = MiniJson.GetString(o, "entity_id");
            if (string.IsNullOrEmpty(entityId)) { return null; }

            HaState s = new HaState();
            s.EntityId = entityId;
            s.State = MiniJson.GetString(o, "state") ?? "";
            object attrs = MiniJson.Get(o, "attributes");
            s.Name = MiniJson.GetString(attrs, "friendly_name");
            if (string.IsNullOrEmpty(s.Name)) { s.Name = entityId; }
            s.Attributes = attrs;
            s.Brightness = MiniJson.GetInt(attrs, "brightness", 0);

            // For example, [onoff] leaves Dimmable false, while [brightness] or [onoff,
            // color_temp] sets it true; a missing list leaves it false.
            List<object> modes = MiniJson.GetArray(attrs, "supported_color_modes");
            if (modes != null)
            {
                foreach (object m in modes)
                {
                    string mode = m as string;
                    // "onoff" alone does not make a light dimmable.
                    if (mode != null && mode != "onoff") { s.Dimmable = true; }
                }
            }
            return s;
        }

        /// <summary>
        /// Calls a Home Assistant service. jsonBody is the already-built
        /// service_data payload so every caller can compose exactly what
        /// that service needs.
        /// </summary>
        public HaResult CallService(string domain, string service, string jsonBody)
        {
            // /api/services/<domain>/<service>
            return Send("POST", "/api/services/" + domain + "/" + service, jsonBody);
        }
    }

    // =========================================================================
    //  Per-device light entities, backed by light.*:
    //
    //      light.X  onoff only  ->  HaLightOnOff        light:*
    //      light.X  dimmable    ->  HaLightDimmer       light:* + lightDimmer:*
    // =========================================================================
    public sealed class HaLightOnOff : ReflectedAttributeDriverEntity
    {
        private readonly string _entityId;
        private readonly HaCommandSink _send;
        /// <summary>
        /// False until MarkAttached runs; while it is false, state changes are stored but not
        /// announced.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Guards IsOn and _attached together, so a command thread and a state update cannot
        /// interleave a compare with a notify.
        /// </summary>
        private readonly object _lock = new object();

        internal HaLightOnOff(string controllerId, string entityId, HaCommandSink send)
            : base(controllerId)
        {
            _entityId = entityId;
            _send = send;
        }

        [EntityProperty(Id = "light:isOn")]
        public bool IsOn { get; private set; }

        [EntityCommand(Id = "light:on")]
        public void On() { SetOn(true); _send.Invoke(_entityId, "homeassistant", "turn_on", null, null); }

        [EntityCommand(Id = "light:off")]
        public void Off() { SetOn(false); _send.Invoke(_entityId, "homeassistant", "turn_off", null, null); }

        internal void MarkAttached() { lock (_lock) { _attached = true; } }

        /// <summary>
        /// An unavailable entity keeps its last known state. Without this check it would flip to
        /// off, because IsOn reads false for it.
        /// </summary>
        internal void Apply(HaState s)
        {
            if (s.Unavailable) { return; }
            SetOn(s.IsOn);
        }

        private void SetOn(bool on)
        {
            lock (_lock)
            {
                // An unchanged value returns early, so repeated identical states raise no
                // duplicate notifications.
                if (IsOn == on) { return; }
                IsOn = on;
                if (_attached) { NotifyPropertyChanged("light:isOn", new DriverEntityValue(on)); }
            }
        }
    }

    // =========================================================================
    //  HaLightDimmer — light.* with brightness_pct.
    // =========================================================================
    public sealed class HaLightDimmer : ReflectedAttributeDriverEntity
    {
        private readonly string _entityId;
        private readonly HaCommandSink _send;
        /// <summary>
        /// False until MarkAttached runs; SetState still stores values before then but raises no
        /// notifications.
        /// </summary>
        private bool _attached;

        // Level is 0-100 %. It is sent to HA as brightness_pct, and HA's
        // 0-255 brightness is converted on the way back:
        //   received pct = round(brightness * 100 / 255)
        private static readonly DriverEntityValueRange Range =
            new DriverEntityValueRange(0, 100, 1);

        internal HaLightDimmer(string controllerId, string entityId, HaCommandSink send)
            : base(controllerId)
        {
            _entityId = entityId;
            _send = send;
        }

        [EntityProperty(Id = "light:isOn")]
        public bool IsOn { get; private set; }

        /// <summary>
        /// Kept while the light is off, so turning it back on reports the previous level until
        /// Apply brings a new brightness.
        /// </summary>
        [EntityProperty(Id = "lightDimmer:level", RangeProperty = "lightDimmer:levelRange")]
        public long Level { get; private set; }

        [EntityProperty(Id = "lightDimmer:levelRange")]
        public DriverEntityValueRange LevelRange { get { return Range; } }

        [EntityCommand(Id = "light:on")]
        public void On()
        {
            // A plain turn_on with no brightness, so the level shown is the last known one until
            // Apply updates it.
            SetState(true, Level);
            _send.Invoke(_entityId, "homeassistant", "turn_on", null, null);
        }

        [EntityCommand(Id = "light:off")]
        public void Off()
        {
            SetState(false, Level);
            _send.Invoke(_entityId, "homeassistant", "turn_off", null, null);
        }

        [EntityCommand(Id = "lightDimmer:setLevel")]
        public void SetLevel(
            [EntityParameter(RangeProperty = "lightDimmer:levelRange")] long level)
        {
            // Clamping first means 150 becomes 100 and -5 becomes 0, which then takes the off
            // branch.
            if (level < 0) { level = 0; }
            if (level > 100) { level = 100; }

            if (level == 0)
            {
                // "0" on a dimmable light means off. Sending turn_on with
                // brightness_pct: 0 is rejected by HA, so this branch is not
                // a convenience, it is required for correctness.
                SetState(false, Level);
                _send.Invoke(_entityId, "homeassistant", "turn_off", null, null);
                return;
            }

            SetState(true, level);
            // For example, level 40 passes the fragment "brightness_pct":40, with no surrounding
            // braces, to the sink.
            _send.Invoke(_entityId, "light", "turn_on", "\"brightness_pct\":" + level, null);
        }

        [EntityCommand(Id = "lightDimmer:raise")]
        public void Raise() { SetLevel(Math.Min(100, Level + 10)); }

        [EntityCommand(Id = "lightDimmer:lower")]
        public void Lower() { SetLevel(Math.Max(0, Level - 10)); }

        internal void MarkAttached() { lock (_lock) { _attached = true; } }

        /// <summary>
        /// Brightness 128 gives round(50.196) = 50. Brightness 1 gives round(0.39) = 0, which is
        /// raised to 1 so a light that is on never shows 0. When the light is off, or on without a
        /// brightness, the stored level is kept.
        /// </summary>
        internal void Apply(HaState s)
        {
            if (s.Unavailable) { return; }

            long level = Level;
            if (s.IsOn && s.Brightness > 0)
            {
                level = (long)Math.Round(s.Brightness * 100.0 / 255.0);
            }
            if (s.IsOn && level < 1) { level = 1; }
            SetState(s.IsOn, level);
        }

        /// <summary>
        /// Guards IsOn, Level and _attached for both the command paths and Apply.
        /// </summary>
        private readonly object _lock = new object();

        private void SetState(bool on, long level)
        {
            lock (_lock)
            {
                // Both changes are worked out before either field is written, so each property is
                // announced only when it really changed, and isOn is always announced before
                // level.
                bool onChanged = (IsOn != on);
                bool levelChanged = (Level != level);
                IsOn = on;
                Level = level;
                if (!_attached) { return; }
                if (onChanged) { NotifyPropertyChanged("light:isOn", new DriverEntityValue(on)); }
                if (levelChanged) { NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(level)); }
            }
        }
    }
}
