/*
 * Connects a Home Assistant server to the driver's entity model. Configuration values (host, port,
 * token, entity filter, poll interval) arrive through a data-driven configuration controller and
 * start a connection generation: it probes HTTP against HTTPS, then installs a REST client, an
 * event stream and a poll timer. Each poll fetches every state, curates it into wanted devices
 * (switches paired with power sensors, fans and humidifiers with companion sensors, sensor
 * families folded into synthetic groups) and adds, updates or removes sub-entities to match. Live
 * state_changed events go through the same owner maps. All shared fields sit under _stateLock, and
 * _generation lets stale background work discard itself after a restart, clear or dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using CyteVo.Licensing;

namespace CalroRix
{
    /// <summary>
    /// Root entity of the driver, with controller id "$root"; every device entity it discovers is
    /// attached beneath it as a sub-controller.
    /// </summary>
    public class HaPlatform : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Passed to the gate, update check and log calls so they can identify this driver.
        /// </summary>
        private const int ProductCode = 2;
        private const string DriverName = "HomeAssistant";
        /// <summary>
        /// Shown through HaLic.Note whenever the licence gate reports not allowed.
        /// </summary>
        private const string LockedNote = "Trial ended: licence needed (licence.example)";

        /// <summary>
        /// A null gate counts as allowed; see Allowed.
        /// </summary>
        private FfGate _gate;
        /// <summary>
        /// Scheme chosen by Detect; a new client is built with it on each Start.
        /// </summary>
        private bool _https;
        private HaClient _client;
        private HaEventStream _stream;
        /// <summary>
        /// Incremented by Start, StopAndClear and Dispose. Background work captures the value and
        /// abandons its result if it has changed, so an older connection attempt or poll cannot
        /// install state over a newer one.
        /// </summary>
        private int _generation;
        private Timer _timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so overlapping OnTimer calls skip rather than run
        /// RefreshCore twice.
        /// </summary>
        private int _refreshing;
        /// <summary>
        /// Handed to every outlet, device tile and group tile so each can build its own
        /// configuration controller.
        /// </summary>
        private readonly DataDrivenConfigurationControllerArgs _baseConfigArgs;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Keyed by Home Assistant entity id, or by the synthetic "group." id for folded sensor
        /// families; read and written only under _stateLock.
        /// </summary>
        private readonly Dictionary<string, Record> _records = new Dictionary<string, Record>();
        private string _host = "";
        /// <summary>
        /// Defaults used until configuration supplies values; ports outside 1–65535 fall back to
        /// 8123 and poll seconds are clamped to 10–600.
        /// </summary>
        private int _port = 8123;
        private string _token = "";
        private string _filter = "";
        private int _pollSeconds = 60;
        /// <summary>
        /// Map a sensor entity id to the _records key of its owner. Curate rebuilds them on each
        /// poll, and ApplyLiveState and ApplyDiscovery use them to route sensor updates to the
        /// owner instead of giving the sensor its own entity.
        /// </summary>
        private readonly Dictionary<string, string> _powerOwner = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _companionOwner = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _groupOwner = new Dictionary<string, string>();

        /// <summary>
        /// Wires ApplyConfigurationItems in as the configuration apply callback, runs an update
        /// check, logs the assembly version, and starts the licence gate last so OnLicenceChanged
        /// can reach the configured controller.
        /// </summary>
        public HaPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
        {
            DataDrivenConfigurationControllerArgs configArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            _baseConfigArgs = configArgs;
            ConfigurationController = new DelegateDataDrivenConfigurationController(configArgs, ApplyConfigurationItems,
                null, null);

            try
            {
                // Any failure of the update check is swallowed so construction always continues.
                FfUpdate.Check(ProductCode, DriverName, typeof(HaPlatform).Assembly.GetName().Version.ToString());
            }
            catch (Exception)
            {
            }

            FfLog.Write(ProductCode, DriverName, "Started, version " + typeof(HaPlatform).Assembly.GetName().Version?.ToString());
            _gate = new FfGate(ProductCode, OnLicenceChanged, DriverName);
            _gate.Start();
        }

        /// <summary>
        /// Reads the field into a local once so the null check and the Allowed read see the same
        /// gate object.
        /// </summary>
        private bool Allowed()
        {
            FfGate gate = _gate;
            return gate == null || gate.Allowed;
        }

        /// <summary>
        /// Licence callback: sets the shared note to LockedNote or empty, then asks each outlet and
        /// device tile to refresh its status. Lights and groups are not asked.
        /// </summary>
        private void OnLicenceChanged()
        {
            HaLic.Note = Allowed() ? "" : LockedNote;
            lock (_stateLock)
            {
                foreach (KeyValuePair<string, Record> kv in _records)
                {
                    // The continue means an entity matched as an outlet is not also tried as a
                    // tile.
                    var outlet = kv.Value.Entity as HaOutlet;
                    if (outlet != null)
                    {
                        outlet.RefreshStatus();
                        continue;
                    }
                    var tile = kv.Value.Entity as HaDeviceTile;
                    if (tile != null)
                        tile.RefreshStatus();
                }
            }
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Keyed by sub-entity controller id. It is rebuilt as a new dictionary when devices change
        /// and published through NotifyPropertyChanged.
        /// </summary>
        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.Dictionary, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, Definitions.PlatformManagedDevice> ManagedDevices { get; private set; }

        /// <summary>
        /// Load and Apply copy changed values into the fields. Clear stops everything, but only
        /// when a connection key is among the values; any other action is ignored. Port 0 or 70000
        /// becomes 8123, poll 5 becomes 10 and poll 900 becomes 600.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Load
                && action != DataDrivenConfigurationController.ApplyConfigurationAction.Apply)
            {
                if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Clear
                    && (values.ContainsKey("_Host_") || values.ContainsKey("_Port_") || values.ContainsKey("Token")))
                    StopAndClear();
                return null;
            }

            // The flags decide below between a full restart, a refresh only, or nothing.
            bool connectionChanged = false, pollChanged = false, filterChanged = false;
            string host, token;
            int port;
            bool running;

            lock (_stateLock)
            {
                DriverEntityValue? v;
                if (values.TryGetValue("_Host_", out v) && v.HasValue)
                {
                    string h = (v.Value.GetValue<string>() ?? "").Trim();
                    if (h != _host) { _host = h; connectionChanged = true; }
                }
                if (values.TryGetValue("_Port_", out v) && v.HasValue)
                {
                    int p = (int)v.Value.GetValue<long>();
                    if (p < 1 || p > 65535) p = 8123;
                    if (p != _port) { _port = p; connectionChanged = true; }
                }
                if (values.TryGetValue("Token", out v) && v.HasValue)
                {
                    string t = (v.Value.GetValue<string>() ?? "").Trim();
                    if (t != _token) { _token = t; connectionChanged = true; }
                }
                if (values.TryGetValue("EntityFilter", out v) && v.HasValue)
                {
                    string f = (v.Value.GetValue<string>() ?? "").Trim();
                    if (f != _filter) { _filter = f; filterChanged = true; }
                }
                if (values.TryGetValue("PollSeconds", out v) && v.HasValue)
                {
                    int s = (int)v.Value.GetValue<long>();
                    if (s < 10) s = 10;
                    if (s > 600) s = 600;
                    if (s != _pollSeconds) { _pollSeconds = s; pollChanged = true; }
                }
                // Snapshotting under the lock lets the network probe below run without holding
                // _stateLock.
                host = _host;
                port = _port;
                token = _token;
            }

            // Without both host and token nothing starts, and no error is reported to the user.
            if (host.Length == 0 || token.Length == 0)
                return null;

            // Only an Apply that changes the connection and carries a token is probed
            // synchronously, so a bad token or address is rejected while the user is still on the
            // form. Load skips the probe. The error is attached to the Token field.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && connectionChanged && values.ContainsKey("Token"))
            {
                bool https;
                HaResult result = Detect(host, port, token, out https);
                if (result.Ok)
                {
                    lock (_stateLock) { _https = https; }
                }
                else
                {
                    // Unauthorized is checked before unreachable; any other failure shows the raw
                    // error text.
                    string message = result.Unauthorized
                        ? "Home Assistant rejected this token. Create a long-lived access token on your Home Assistant profile page (Security tab)."
                        : result.Unreachable
                            ? "Could not reach Home Assistant at " + host + ":" + port.ToString() + ". Check the address and port. (" + result.Error + ")"
                            : "Home Assistant answered with an error: " + result.Error;
                    return new ConfigurationItemErrors(new Dictionary<string, string> { ["Token"] = message }, message);
                }
            }

            lock (_stateLock)
            {
                // Either field being set means a connection generation is already installed.
                running = _timer != null || _client != null;
            }

            // A restart also happens when nothing is running, so a Load after startup brings the
            // link up. A filter-only change keeps the connection and triggers one immediate poll
            // on the thread pool.
            if (connectionChanged || pollChanged || !running)
                Start();
            else if (filterChanged)
                ThreadPool.QueueUserWorkItem(_ => OnTimer(null));

            return null;
        }

        /// <summary>
        /// Bumps the generation and tears down the old link under the lock, then probes on the
        /// thread pool. The new client, stream and timer are installed only if no later Start,
        /// clear or dispose has happened meanwhile.
        /// </summary>
        private void Start()
        {
            string host, token;
            int port, gen, poll;
            lock (_stateLock)
            {
                _generation++;
                gen = _generation;
                StopConnections();
                host = _host;
                port = _port;
                token = _token;
                poll = _pollSeconds;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool https;
                // Only the chosen scheme is used here; when both probes fail, Detect returns the
                // preferred one.
                Detect(host, port, token, out https);
                lock (_stateLock)
                {
                    if (_generation != gen) return;
                    _https = https;
                    _client = new HaClient(host, port, https, token);
                    _stream = new HaEventStream(host, port, https, OnStreamMessage, error => { }, OnStreamConnected);
                    _stream.Start();
                    // The first poll runs 500 ms later, then one every poll seconds; for example,
                    // 60 seconds gives a 60000 ms period.
                    _timer = new Timer(OnTimer, null, 500, poll * 1000);
                }
            });
        }

        /// <summary>
        /// Tries HTTPS first on 443 or 8443 and plain HTTP first otherwise. Either Ok or a nonzero
        /// Status counts as the server answering on that scheme, and only a zero status falls
        /// through to the other scheme. For example, port 8123 answering 401 over HTTP keeps HTTP
        /// and returns that result, so the caller can report Unauthorized.
        /// </summary>
        private static HaResult Detect(string host, int port, string token, out bool https)
        {
            bool preferHttps = port == 443 || port == 8443;
            HaResult first = new HaClient(host, port, preferHttps, token).Ping();
            if (first.Ok || first.Status != 0)
            {
                https = preferHttps;
                return first;
            }
            HaResult second = new HaClient(host, port, !preferHttps, token).Ping();
            if (second.Ok || second.Status != 0)
            {
                https = !preferHttps;
                return second;
            }
            https = preferHttps;
            return first;
        }

        /// <summary>
        /// Every shown caller holds _stateLock. The client is only dropped, while the timer is
        /// disposed and the stream stopped.
        /// </summary>
        private void StopConnections()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
            if (_stream != null)
            {
                _stream.Stop();
                _stream = null;
            }
            _client = null;
        }

        /// <summary>
        /// Increments the generation so pending workers and polls discard their results, then
        /// removes every sub-entity and publishes an empty device map. With no records it returns
        /// before publishing anything.
        /// </summary>
        private void StopAndClear()
        {
            lock (_stateLock)
            {
                _generation++;
                StopConnections();
                if (_records.Count == 0) return;

                var removed = new List<string>();
                foreach (KeyValuePair<string, Record> kv in _records)
                    removed.Add(kv.Value.Entity.ControllerId);
                _records.Clear();

                ManagedDevices = new Dictionary<string, Definitions.PlatformManagedDevice>();
                NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries<Definitions.PlatformManagedDevice>(ManagedDevices));
                UpdateSubControllers(null, removed);
            }
        }

        private void OnStreamConnected()
        {
        }

        /// <summary>
        /// Runs the stream handshake. Auth_required is answered with the token; auth_ok subscribes
        /// to state_changed and starts a full poll; each event carries event.data.new_state, which
        /// is applied live. Other message types are ignored. The stream and token are snapshotted
        /// under the lock so sending happens outside it.
        /// </summary>
        private void OnStreamMessage(string json)
        {
            object msg = MiniJson.Parse(json);
            string type = MiniJson.GetString(msg, "type");
            HaEventStream stream;
            string token;
            lock (_stateLock)
            {
                stream = _stream;
                token = _token;
            }

            if (type == "auth_required")
            {
                if (stream != null)
                    stream.Send("{\"type\":\"auth\",\"access_token\":\"" + Escape(token) + "\"}");
                return;
            }

            if (type == "auth_ok")
            {
                if (stream != null)
                    stream.Send("{\"id\":1,\"type\":\"subscribe_events\",\"event_type\":\"state_changed\"}");
                // The full poll after authentication catches changes made while the stream was
                // down.
                ThreadPool.QueueUserWorkItem(_ => OnTimer(null));
                return;
            }

            if (type == "event")
            {
                HaState state = HaClient.FromObject(MiniJson.Get(MiniJson.Get(MiniJson.Get(msg, "event"), "data"), "new_state"));
                if (state != null)
                    ApplyLiveState(state);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again; for example, a"b becomes a\"b.
        /// </summary>
        private static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Owner maps are checked first, in order power, companion, group, so a routed sensor
        /// updates its owner and never falls through to a record of its own. Ids with no owner and
        /// no record, such as filtered-out entities, are ignored.
        /// </summary>
        private void ApplyLiveState(HaState s)
        {
            lock (_stateLock)
            {
                string owner;
                Record r;

                if (_powerOwner.TryGetValue(s.EntityId, out owner))
                {
                    if (_records.TryGetValue(owner, out r))
                    {
                        var outlet = r.Entity as HaOutlet;
                        if (outlet != null) outlet.ApplyPower(s);
                    }
                    return;
                }

                if (_companionOwner.TryGetValue(s.EntityId, out owner))
                {
                    if (_records.TryGetValue(owner, out r))
                    {
                        var tile = r.Entity as HaDeviceTile;
                        if (tile != null) tile.ApplyCompanion(s);
                    }
                    return;
                }

                if (_groupOwner.TryGetValue(s.EntityId, out owner))
                {
                    if (_records.TryGetValue(owner, out r))
                    {
                        var group = r.Entity as HaGroupTile;
                        if (group != null) group.ApplyMember(s);
                    }
                    return;
                }

                if (!_records.TryGetValue(s.EntityId, out r)) return;
                // The stored state is what ApplyDiscovery compares names against on the next poll.
                r.State = s;
                ApplyToEntity(r, s);
            }
        }

        /// <summary>
        /// The dimmer check comes before the on/off check. An entity matching none of the four
        /// types, such as a group tile, is left unchanged.
        /// </summary>
        private static void ApplyToEntity(Record rec, HaState s)
        {
            var dimmer = rec.Entity as HaLightDimmer;
            if (dimmer != null) { dimmer.Apply(s); return; }
            var onOff = rec.Entity as HaLightOnOff;
            if (onOff != null) { onOff.Apply(s); return; }
            var outlet = rec.Entity as HaOutlet;
            if (outlet != null) { outlet.Apply(s); return; }
            var tile = rec.Entity as HaDeviceTile;
            if (tile != null) tile.Apply(s);
        }

        /// <summary>
        /// Given to entities as their command callback. The body is the entity id plus an optional
        /// JSON fragment; for example, extraJson "\"brightness\":128" for light.kitchen gives
        /// {"entity_id":"light.kitchen","brightness":128}. The outcome goes back as a short text
        /// through report.
        /// </summary>
        private void SendCommand(string entityId, string domain, string service, string extraJson, Action<string> report)
        {
            if (!Allowed())
            {
                if (report != null) report("Locked: licence needed");
                return;
            }

            HaClient client;
            lock (_stateLock)
            {
                client = _client;
            }
            // The client is null until a Start worker installs it, and again after a stop.
            if (client == null)
            {
                if (report != null) report("no HA link");
                return;
            }

            string body = "{\"entity_id\":\"" + Escape(entityId) + "\"" + (extraJson != null ? "," + extraJson : "") + "}";
            // The HTTP call runs on the thread pool, so the caller never blocks; exceptions become
            // an "err" report instead of escaping the worker.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    HaResult result = client.CallService(domain, service, body);
                    if (report != null)
                        report(result.Ok ? "HA ok " + result.Status.ToString() : "HA refused " + (result.Error ?? "HTTP " + result.Status.ToString()));
                }
                catch (Exception e)
                {
                    if (report != null) report("err " + e.Message);
                }
            });
        }

        /// <summary>
        /// Called by the timer, after stream authentication and on filter changes. A second caller
        /// while a refresh is running returns at once, and exceptions are swallowed so the timer
        /// keeps firing.
        /// </summary>
        private void OnTimer(object state)
        {
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            try
            {
                RefreshCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        /// <summary>
        /// Fetches states outside the lock, then rechecks the generation under it, so results
        /// fetched by a connection that was replaced meanwhile are dropped. A null list leaves
        /// every entity as it was.
        /// </summary>
        private void RefreshCore()
        {
            HaClient client;
            int gen;
            lock (_stateLock)
            {
                client = _client;
                gen = _generation;
            }
            if (client == null) return;

            List<HaState> states = client.GetStates();
            if (states == null) return;

            lock (_stateLock)
            {
                if (_generation != gen) return;
                ApplyDiscovery(states);
            }
        }

        /// <summary>
        /// Lowercases letters and digits and turns every other character into an underscore; for
        /// example, "light.Living Room-1" gives "ha_light_living_room_1".
        /// </summary>
        private static string ControllerIdFor(string entityId)
        {
            var sb = new StringBuilder("ha_");
            foreach (char ch in entityId)
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Used only when no entity filter is set. It treats as noise a nameless unavailable
        /// entity, an id containing any NoiseParts fragment, or a switch whose id ends in "_motion"
        /// or contains "detections_motion".
        /// </summary>
        private static bool IsNoise(HaState s)
        {
            if (string.IsNullOrEmpty(s.Name) && s.Unavailable) return true;

            string id = s.EntityId.ToLowerInvariant();
            foreach (string part in NoiseParts)
                if (id.Contains(part)) return true;

            if (s.Domain == "switch" && (id.EndsWith("_motion") || id.Contains("detections_motion")))
                return true;

            return false;
        }

        /// <summary>
        /// Only the listed domains can pass. With an empty filter the noise rules decide. Otherwise
        /// the filter is a comma-separated list of case-insensitive substrings and the noise rules
        /// are skipped; for example, "kitchen, porch" keeps light.kitchen_main, and empty parts
        /// never match.
        /// </summary>
        private bool Wanted(HaState s)
        {
            string domain = s.Domain;
            bool sensor = domain == "sensor" || domain == "binary_sensor";
            if (domain != "light" && domain != "switch" && domain != "input_boolean" && domain != "fan"
                && domain != "humidifier" && domain != "person" && !sensor)
                return false;

            if (_filter.Length == 0) return !IsNoise(s);

            string id = s.EntityId.ToLowerInvariant();
            foreach (string part in _filter.Split(','))
            {
                string p = part.Trim().ToLowerInvariant();
                if (p.Length > 0 && id.Contains(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Precondition: the id starts with "switch.". For example, switch.desk gives
        /// sensor.desk_outlet_power, sensor.desk_power and sensor.desk_current_consumption, tried
        /// in that order.
        /// </summary>
        private static string[] PowerCandidates(string switchId)
        {
            string baseId = "sensor." + switchId.Substring("switch.".Length);
            return new[] { baseId + "_outlet_power", baseId + "_power", baseId + "_current_consumption" };
        }

        /// <summary>
        /// Turns the raw state list into the devices to show and rebuilds all three owner maps. It
        /// must run under _stateLock because ApplyLiveState reads those maps.
        /// </summary>
        private List<HaState> Curate(List<HaState> list)
        {
            // The lookup spans every state, not only wanted ones, so a paired sensor need not pass
            // Wanted; with duplicate ids the last one wins.
            var byId = new Dictionary<string, HaState>();
            foreach (HaState s in list)
                byId[s.EntityId] = s;

            _powerOwner.Clear();
            var wanted = new List<HaState>();
            foreach (HaState s in list)
                if (Wanted(s)) wanted.Add(s);

            var powerSensors = new HashSet<string>();
            // Each wanted switch takes the first candidate whose device_class is power, and that
            // sensor is then left out of the device list.
            foreach (HaState s in wanted)
            {
                if (s.Domain != "switch") continue;
                foreach (string candidate in PowerCandidates(s.EntityId))
                {
                    HaState sensor;
                    if (byId.TryGetValue(candidate, out sensor) && sensor.Attr("device_class") == "power")
                    {
                        _powerOwner[candidate] = s.EntityId;
                        powerSensors.Add(candidate);
                        break;
                    }
                }
            }

            // Entities of one domain with the same trimmed, case-insensitive name collapse to one.
            // An available entity beats an unavailable one; with equal availability the shorter id
            // wins. For example, for switch.lamp_2 (available) against switch.lamp (available),
            // switch.lamp is kept. Nameless entries are keyed by id so they never collapse.
            var unique = new Dictionary<string, HaState>();
            foreach (HaState s in wanted)
            {
                if (powerSensors.Contains(s.EntityId)) continue;
                string key = s.Domain + "|" + (s.Name ?? "").Trim().ToLowerInvariant();
                if ((s.Name ?? "").Trim().Length == 0) key = s.EntityId;

                HaState kept;
                if (!unique.TryGetValue(key, out kept))
                    unique[key] = s;
                else if ((kept.Unavailable && !s.Unavailable)
                         || (kept.Unavailable == s.Unavailable && s.EntityId.Length < kept.EntityId.Length))
                    unique[key] = s;
            }

            // Rebuilt from wanted rather than from the dictionary so the original order is kept.
            var result = new List<HaState>();
            foreach (HaState s in wanted)
                if (unique.ContainsValue(s)) result.Add(s);

            // For each fan or humidifier, any sensor in the full list whose object id starts with
            // the owner's object id plus "_" becomes its companion; for example, fan.purifier
            // claims sensor.purifier_pm25. The first owner to claim a sensor keeps it.
            _companionOwner.Clear();
            foreach (HaState owner in result.ToArray())
            {
                if (owner.Domain != "fan" && owner.Domain != "humidifier") continue;
                string prefix = owner.EntityId.Substring(owner.EntityId.IndexOf('.') + 1) + "_";
                foreach (HaState s in list)
                {
                    if (s.Domain != "sensor" && s.Domain != "binary_sensor") continue;
                    if (s.EntityId.Substring(s.EntityId.IndexOf('.') + 1).StartsWith(prefix) && !_companionOwner.ContainsKey(s.EntityId))
                        _companionOwner[s.EntityId] = owner.EntityId;
                }
            }
            // Companion sensors are shown through their owner tile, not as their own devices.
            result.RemoveAll(x => _companionOwner.ContainsKey(x.EntityId));

            _groupOwner.Clear();
            // Sensors still in the list whose object id starts with a GroupDefs prefix are removed
            // and mapped to one synthetic entry "group." plus that prefix, named by the second
            // string, with state "ok".
            foreach (string[] def in GroupDefs)
            {
                string groupId = "group." + def[0];
                var members = new List<HaState>();
                foreach (HaState s in result)
                {
                    if (s.Domain != "sensor" && s.Domain != "binary_sensor") continue;
                    if (s.EntityId.Substring(s.EntityId.IndexOf('.') + 1).StartsWith(def[0]))
                        members.Add(s);
                }
                // A prefix with no matching sensors produces no group entry.
                if (members.Count == 0) continue;

                foreach (HaState m in members)
                {
                    result.Remove(m);
                    _groupOwner[m.EntityId] = groupId;
                }
                result.Add(new HaState { EntityId = groupId, Name = def[1], State = "ok" });
            }

            return result;
        }

        /// <summary>
        /// Reconciles _records with the curated list and runs under _stateLock. New ids get an
        /// entity type chosen by domain; existing ids get the new state; ids no longer present are
        /// removed. Owner-mapped sensor readings are pushed from the full list. Sub-controllers are
        /// attached before MarkAttached, the device map is published, and removals go last.
        /// </summary>
        private void ApplyDiscovery(List<HaState> list)
        {
            var added = new List<ConfigurableDriverEntity>();
            var addedRecords = new List<Record>();
            var removed = new List<string>();
            // With no device map yet, the first pass publishes even when nothing was added.
            bool changed = ManagedDevices == null;
            var seen = new HashSet<string>();
            var byId = new Dictionary<string, HaState>();

            foreach (HaState s in list)
                byId[s.EntityId] = s;

            foreach (HaState s in Curate(list))
            {
                seen.Add(s.EntityId);
                Record rec;
                if (!_records.TryGetValue(s.EntityId, out rec))
                {
                    rec = new Record();
                    rec.Domain = s.Domain;
                    string controllerId = ControllerIdFor(s.EntityId);
                    if (s.Domain == "light")
                    {
                        // Dimmable is read only when the entity is created; a light that later
                        // changes dimmability keeps its first type.
                        rec.Dimmer = s.Dimmable;
                        if (s.Dimmable)
                            rec.Entity = new HaLightDimmer(controllerId, s.EntityId, SendCommand);
                        else
                            rec.Entity = new HaLightOnOff(controllerId, s.EntityId, SendCommand);
                    }
                    else if (s.Domain == "group")
                    {
                        var group = new HaGroupTile(controllerId, s.EntityId, s.Name, _baseConfigArgs);
                        rec.Entity = group;
                        rec.Config = group.ConfigurationController;
                    }
                    else if (s.Domain == "fan" || s.Domain == "humidifier" || s.Domain == "sensor" || s.Domain == "binary_sensor" || s.Domain == "person")
                    {
                        var tile = new HaDeviceTile(controllerId, s.EntityId, s.Name, s.Domain, SendCommand, _baseConfigArgs);
                        rec.Entity = tile;
                        rec.Config = tile.ConfigurationController;
                    }
                    else
                    {
                        var outlet = new HaOutlet(controllerId, s.EntityId, s.Name, SendCommand, _baseConfigArgs);
                        rec.Entity = outlet;
                        rec.Config = outlet.ConfigurationController;
                    }
                    _records[s.EntityId] = rec;
                    rec.State = s;
                    ApplyToEntity(rec, s);
                    added.Add(new ConfigurableDriverEntity(controllerId, rec.Entity, rec.Config));
                    addedRecords.Add(rec);
                    changed = true;
                }
                else
                {
                    // Only a name change, an add or a removal republishes the device map; state
                    // changes alone do not.
                    if (rec.State == null || rec.State.Name != s.Name) changed = true;
                    rec.State = s;
                    ApplyToEntity(rec, s);
                }
            }

            // Power, companion and group readings are looked up in the full list, since those
            // sensors were removed from the curated one.
            foreach (KeyValuePair<string, string> kv in _powerOwner)
            {
                Record rec;
                HaState s;
                if (_records.TryGetValue(kv.Value, out rec) && byId.TryGetValue(kv.Key, out s))
                {
                    var outlet = rec.Entity as HaOutlet;
                    if (outlet != null) outlet.ApplyPower(s);
                }
            }

            foreach (KeyValuePair<string, string> kv in _companionOwner)
            {
                Record rec;
                HaState s;
                if (_records.TryGetValue(kv.Value, out rec) && byId.TryGetValue(kv.Key, out s))
                {
                    var tile = rec.Entity as HaDeviceTile;
                    if (tile != null) tile.ApplyCompanion(s);
                }
            }

            foreach (KeyValuePair<string, string> kv in _groupOwner)
            {
                Record rec;
                HaState s;
                if (_records.TryGetValue(kv.Value, out rec) && byId.TryGetValue(kv.Key, out s))
                {
                    var group = rec.Entity as HaGroupTile;
                    if (group != null) group.ApplyMember(s);
                }
            }

            // Ids are collected first because _records cannot be changed while it is enumerated.
            var gone = new List<string>();
            foreach (KeyValuePair<string, Record> kv in _records)
                if (!seen.Contains(kv.Key)) gone.Add(kv.Key);

            foreach (string id in gone)
            {
                removed.Add(_records[id].Entity.ControllerId);
                _records.Remove(id);
                changed = true;
            }

            // MarkAttached runs only after UpdateSubControllers has registered the new entities.
            if (added.Count > 0)
            {
                UpdateSubControllers(added, null);
                foreach (Record rec in addedRecords)
                    MarkAttached(rec);
            }

            if (changed)
            {
                var devices = new Dictionary<string, Definitions.PlatformManagedDevice>();
                foreach (KeyValuePair<string, Record> kv in _records)
                {
                    Record rec = kv.Value;
                    // Outlet is the default and covers switch and input_boolean; person and the
                    // synthetic group show as sensors.
                    Definitions.DeviceUxCategory category = Definitions.DeviceUxCategory.Outlet;
                    if (rec.Domain == "light")
                        category = Definitions.DeviceUxCategory.Light;
                    else if (rec.Domain == "fan")
                        category = Definitions.DeviceUxCategory.Fan;
                    else if (rec.Domain == "humidifier")
                        category = Definitions.DeviceUxCategory.Appliance;
                    else if (rec.Domain == "sensor" || rec.Domain == "binary_sensor" || rec.Domain == "person" || rec.Domain == "group")
                        category = Definitions.DeviceUxCategory.Sensor;

                    // The name comes from the latest stored state, so renames appear here.
                    devices[rec.Entity.ControllerId] =
                        new Definitions.PlatformManagedDevice(category, rec.State.Name, "Home Assistant", rec.Domain, rec.State.EntityId);
                }
                ManagedDevices = devices;
                NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries<Definitions.PlatformManagedDevice>(ManagedDevices));
            }

            if (removed.Count > 0)
                UpdateSubControllers(null, removed);
        }

        /// <summary>
        /// Dimmer is tried before on/off, and group tile before device tile; the first match
        /// returns.
        /// </summary>
        private static void MarkAttached(Record r)
        {
            var dimmer = r.Entity as HaLightDimmer;
            if (dimmer != null) { dimmer.MarkAttached(); return; }
            var onOff = r.Entity as HaLightOnOff;
            if (onOff != null) { onOff.MarkAttached(); return; }
            var outlet = r.Entity as HaOutlet;
            if (outlet != null) { outlet.MarkAttached(); return; }
            var group = r.Entity as HaGroupTile;
            if (group != null) { group.MarkAttached(); return; }
            var tile = r.Entity as HaDeviceTile;
            if (tile != null) tile.MarkAttached();
        }

        public override void Dispose()
        {
            try
            {
                // A failing gate disposal is ignored so the connection teardown below still runs.
                if (_gate != null) _gate.Dispose();
            }
            catch (Exception)
            {
            }
            lock (_stateLock)
            {
                // A worker queued by Start sees the new generation and installs nothing.
                _generation++;
                StopConnections();
            }
            base.Dispose();
        }

        /// <summary>
        /// Lowercase id fragments matched by substring in IsNoise; any hit hides the entity when no
        /// filter is set.
        /// </summary>
        private static readonly string[] NoiseParts = new string[]
        {
            "iphone", "ipad", "android", "_phone", "app_version", "audio_output", "bssid", "_ssid", "geocoded",
            "last_update_trigger", "location_permission", "_sim_", "connection_type", "uplink_mac", "_uptime",
            "_storage", "connectivity", "sample_home_udm_pro", "ac_pro_", "u7_pro_", "switch_24_poe", "ups_tower",
            "us_8_", "usg_pro", "usw_flex", "wap_", "usp_pdu_pro_state", "unifi_network_", "cpu_utilization",
            "memory_utilization", "storage_utilization", "recording_capacity", "resolution_", "_type_",
            "disk_write_rate", "storage_used", "overlay_", "_detections_", "status_light", "privacy_mode",
            "system_sounds", "nerd_mode", "_is_dark", "baby_cry", "co_alarm", "smoke_alarm", "speaking_detected",
            "crossfade", "loudness", "_display", "air_quality", "filter_lifetime", "water_tank_lifted",
            "external_power", "sun_next", "backup_", "remote_ui", "_spleen", "spleen_guest", "sensor.spleen",
            "switch.spleen"
        };

        /// <summary>
        /// Each pair is an object-id prefix and the display name of the synthetic group that Curate
        /// builds from sensors with that prefix.
        /// </summary>
        private static readonly string[][] GroupDefs = new string[][]
        {
            new string[] { "tesla_wall_connector", "Tesla Wall Connector" },
            new string[] { "shellyplusht_", "Shelly Temperature Sensor" }
        };

        /// <summary>
        /// One discovered device: its domain, created entity, latest state and, for all but lights,
        /// its configuration controller.
        /// </summary>
        private sealed class Record
        {
            public string Domain;
            public ReflectedAttributeDriverEntity Entity;
            public HaState State;
            public bool Dimmer;
            public DataDrivenConfigurationController Config;
        }
    }
}
