/*
 * Keeps one tile up to date from a group of Home Assistant entity states and raises per-member
 * momentary events. ApplyMember is the entry point. Under _lock it stores the member's state, asks
 * HaMemberEvents.Detect for an event id, and rebuilds the status text, icon and UI XML through
 * RebuildLocked. After leaving the lock it refreshes the controller definition and then raises the
 * event. A configuration controller with one step and four items feeds ApplyConfiguration, which
 * changes the page options and rebuilds. Property-change notifications are sent only after
 * MarkAttached has run.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EntityPropertyAttribute = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute;

namespace CalroRix
{
    // Per-member momentary events on a group tile. Detect() is called for each HA state event.
    //
    // binary_sensor:
    //   events "<entity_id>:on" and "<entity_id>:off", labelled "<Name>: <on/off wording>"
    //   (wording chosen from the device_class).
    //   ON  edge -> "<entity_id>:on"
    //   OFF edge -> "<entity_id>:off"
    //
    // other non-numeric members:
    //   event "<entity_id>:chg", labelled "<Name>: Changed"
    //   ANY change to the value -> "<entity_id>:chg"
    //
    // Numeric and invalid states raise nothing.

    internal sealed class HaMemberEvents
    {
        /// <summary>
        /// Shared with the owning tile's _ev, so event definitions created here are the same ones
        /// the tile raises through.
        /// </summary>
        private readonly HaEventSet _set;

        // entity_id -> last issued state, for edge detection
        private readonly Dictionary<string, string> _prev =
            new Dictionary<string, string>();

        internal HaMemberEvents(HaEventSet set)
        {
            _set = set;
        }

        // Evaluate one HA state event and make sure the member's events are defined.
        // Returns the momentary eventId to raise (or null) WITHOUT raising it; defsChanged tells
        // the caller to refresh the controller definition BEFORE raising.
        // Caller MUST NOT hold any lock when calling Raise().
        internal string Detect(HaState s, string label, out bool defsChanged)
        {
            // Set before the early returns, so the caller sees false when the state is invalid or
            // numeric and no definition was touched.
            defsChanged = false;
            // An invalid state returns before _prev is updated, so the next valid state is
            // compared with the last valid one. For example, on → unavailable → on raises nothing.
            if (!HaEventRules.Valid(s.State)) return null;

            double probe;
            bool isBinary = s.Domain == "binary_sensor";
            // Binary sensors skip the numeric test. Any other member whose state parses as a
            // number returns here, before its definition exists and before _prev is written, so it
            // never gets a ":chg" event.
            if (!isBinary && HaEventRules.Number(s.State, out probe)) return null;

            string onId = s.EntityId + ":on";
            string offId = s.EntityId + ":off";
            string chgId = s.EntityId + ":chg";

            if (isBinary)
            {
                // names[0] labels the on event and names[1] the off event, each prefixed with the
                // member's short label.
                string[] names = HaEventRules.BinaryNames(
                    s.Attr("device_class"), s.EntityId, s.Name);
                // The results are OR-ed, so one newly reported definition from either Ensure is
                // enough to make the caller refresh. Ensure runs on every qualifying event, so the
                // ids exist before any Raise.
                defsChanged |= _set.Ensure(onId, label + ": " + names[0]);
                defsChanged |= _set.Ensure(offId, label + ": " + names[1]);
            }
            else
            {
                defsChanged |= _set.Ensure(chgId, label + ": Changed");
            }

            string prev;
            // The first sighting of an entity only seeds _prev and returns null. For example, "on"
            // returns null, then "off" returns ":off", then "off" again returns null.
            bool hadPrev = _prev.TryGetValue(s.EntityId, out prev);
            _prev[s.EntityId] = s.State;
            if (!hadPrev || prev == s.State) return null;   // no change since last event

            if (!isBinary) return chgId;                    // any change
            // Which edge is reported depends on IsOn of the new state, not on comparing prev with
            // the new state.
            return s.IsOn ? onId : offId;                   // rising / falling
        }

        // Call AFTER any definitions refresh, outside the tile's lock.
        internal void Raise(string key) { _set.Raise(key); }
    }

    // Auto-generated tile over a member group. Builds a sectioned page from the
    // member states and shows a summary status on the tile.
    public sealed class HaGroupTile : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Guards _members, _ui, _attached, the configuration fields, and the property writes made
        /// in RebuildLocked. UiDefinition reads _ui under it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, HaState> _members =
            new Dictionary<string, HaState>();
        private readonly string _title;
        /// <summary>
        /// Stays false until MarkAttached. Before that, rebuilds update fields silently and
        /// ApplyMember skips the definition-changed event.
        /// </summary>
        private bool _attached;
        private string _ui = "";
        /// <summary>
        /// "..." acts as the no-status-yet marker. RebuildLocked resets it on each rebuild and
        /// tests for it to decide whether to fall back to readings.
        /// </summary>
        private string _statusBase = "...";

        // Per-member momentary events
        private readonly HaEventSet _ev;
        /// <summary>
        /// Tracks edges per member id across ApplyMember calls. Its state lives only as long as the
        /// tile.
        /// </summary>
        private readonly HaMemberEvents _mem;

        // Per-tile configuration (persisted by the processor)
        private bool _showRoom = true;
        private bool _showHome = false;
        private string _customIcon = "";       // empty -> built-in icGenericDevice
        private string _label = "";
        /// <summary>
        /// Selects BuildRichUi when true and BuildListUi when false.
        /// </summary>
        private bool _rich = true;

        internal HaGroupTile(string controllerId, string groupId, string title,
            DataDrivenConfigurationControllerArgs baseArgs)
            : base(controllerId)
        {
            // Event and command additions from the set are routed back to this entity's AddEvent
            // and AddCommand.
            _ev = new HaEventSet((id, e) => AddEvent(this, id, e),
                                 (id, cmd) => AddCommand(this, id, cmd));
            _mem = new HaMemberEvents(_ev);

            // _title is also the prefix that ShortName strips from member names.
            _title = title ?? groupId;
            MainTitle = _title;
            MainIcon = "icGenericDevice";
            MainStatus = _statusBase;
            Online = true;
            Ready = true;
            // Built before any member arrives, so the page starts with the "Waiting for Home
            // Assistant..." header.
            _ui = BuildUi();
            // ApplyConfiguration is passed in as the apply delegate, so configuration finishes
            // land on this instance.
            ConfigurationController = BuildConfiguration(baseArgs, controllerId, ApplyConfiguration);
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool Online { get; private set; }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool Ready { get; private set; }

        [EntityProperty(Id = "extension:uiDefinition")]
        public string UiDefinition { get { lock (_lock) { return _ui; } } }

        [EntityProperty(Id = "mainIcon")]
        public string MainIcon { get; private set; }

        [EntityProperty(Id = "mainStatus")]
        public string MainStatus { get; private set; }

        [EntityProperty(Id = "mainTitle")]
        public string MainTitle { get; private set; }

        /// <summary>
        /// After this runs, rebuilds push mainIcon, mainStatus and uiDefinition changes, and new
        /// definitions trigger RaiseDefinitionChangedEvent.
        /// </summary>
        internal void MarkAttached() { lock (_lock) { _attached = true; } }

        private static ConfigurationItemDefinition Item(
            string id, string title, string description,
            string valueType, string def)
        {
            // Each item is optional and persistent, with the default doubling as the starting
            // current value.
            return new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                Required = false,
                Persistent = true,
                DefaultValue = def,
                CurrentValue = def,
                UsageContext = "Generic.Prompt",
                ValueType = valueType
            };
        }

        /// <summary>
        /// Builds a single "Options" step listing all four items. NextStep is null, so that step is
        /// also the last.
        /// </summary>
        internal static DataDrivenConfigurationController BuildConfiguration(
            DataDrivenConfigurationControllerArgs baseArgs, string controllerId,
            Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            var items = new List<ConfigurationItemDefinition>();
            items.Add(Item("ShowInRoom", "Show on Room Page",
                "Show this tile on its room's page.", "Boolean", "true"));
            items.Add(Item("ShowInHome", "Show on Home Page",
                "Also show this tile on the Home page.", "Boolean", "false"));
            items.Add(Item("TileIcon", "Tile Icon (optional)",
                "Crestron icon name for the tile. Leave empty for the default.",
                "String", ""));
            items.Add(Item("TileLabel", "Tile Page Label (optional)",
                "Text shown at the top of the tile page.", "String", ""));

            var step = new ConfigurationStepDefinition();
            step.StepId = "Options";
            step.Items = new List<string>
            { "ShowInRoom", "ShowInHome", "TileIcon", "TileLabel" };
            step.NextStep = null;

            var defs = new ConfigurationStepsDefinition();
            defs.Items = items;
            defs.Steps = new List<ConfigurationStepDefinition> { step };
            defs.FirstStep = "Options";

            // Reuses the device model and logger from baseArgs but supplies its own controller id
            // and step definitions.
            return new DelegateDataDrivenConfigurationController(
                new DataDrivenConfigurationControllerArgs(
                    baseArgs.DeviceModel,
                    controllerId,
                    defs,
                    null, null, null,
                    baseArgs.Logger),
                apply,
                null,
                null);
        }

        private ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Every other action returns null without reading values or changing state.
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Finish &&
                action != DataDrivenConfigurationController.ApplyConfigurationAction.Initialize)
                return null;

            lock (_lock)
            {
                DriverEntityValue? v;
                bool changed = false;

                // A key that is missing or holds no value leaves that option unchanged.
                if (values.TryGetValue("ShowInRoom", out v) && v.HasValue)
                {
                    bool b = v.Value.GetValue<bool>();
                    if (b != _showRoom) { _showRoom = b; changed = true; }
                }
                if (values.TryGetValue("ShowInHome", out v) && v.HasValue)
                {
                    bool b = v.Value.GetValue<bool>();
                    if (b != _showHome) { _showHome = b; changed = true; }
                }
                if (values.TryGetValue("TileIcon", out v) && v.HasValue)
                {
                    // Null becomes empty and whitespace is trimmed, so an entry of only spaces
                    // clears the custom icon and restores icGenericDevice.
                    string s = (v.Value.GetValue<string>() ?? "").Trim();
                    if (s != _customIcon) { _customIcon = s; changed = true; }
                }
                if (values.TryGetValue("TileLabel", out v) && v.HasValue)
                {
                    string s = (v.Value.GetValue<string>() ?? "").Trim();
                    if (s != _label) { _label = s; changed = true; }
                }

                // A rebuild runs only when some option actually differs. It regenerates the UI
                // with the new show flags and label and recomputes the icon.
                if (changed) RebuildLocked();
            }

            return null;
        }

        internal void ApplyMember(HaState s)
        {
            string evt; bool defsChanged; bool attached;
            lock (_lock)
            {
                // Keyed by entity id, so a newer state replaces the older one and the member count
                // does not grow.
                _members[s.EntityId] = s;
                // The short name becomes the label prefix for this member's event definitions.
                evt = _mem.Detect(s, ShortName(s), out defsChanged);
                // Copied while locked so the decision after the lock matches the state seen during
                // the update.
                attached = _attached;
                RebuildLocked();
            }
            // Runs after the lock is released. Definitions are refreshed before the event is
            // raised so the new id is known when it fires. Any exception is discarded.
            if (defsChanged && attached)
            {
                try { RaiseDefinitionChangedEvent(); } catch (Exception) { }
            }
            // Raised outside the lock, as Detect requires.
            if (evt != null) _mem.Raise(evt);
        }

        private string ShortName(HaState s)
        {
            // With title "Garage" and name "Garage door sensor", the prefix is dropped to give
            // "door sensor", which is returned as "Door sensor". A name equal to the title becomes
            // empty and falls back to the entity id.
            string n = (s.Name ?? s.EntityId).Trim();
            if (n.StartsWith(_title, StringComparison.OrdinalIgnoreCase))
                n = n.Substring(_title.Length).Trim();
            if (n.Length == 0) n = s.EntityId;
            // Only the first character is upper-cased, and the rest keeps its case.
            return char.ToUpperInvariant(n[0]) + n.Substring(1);
        }

        private static string Pretty(string raw)
        {
            // For example, "not_connected" becomes "Not connected". Null or empty input gives "".
            if (string.IsNullOrEmpty(raw)) return "";
            string s = raw.Replace('_', ' ');
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        internal static string ValueText(HaState s)
        {
            // Checks run in this order: unavailable, then binary Yes/No, then numeric, then
            // prettified text. A binary sensor never reaches number formatting.
            if (s.Unavailable) return "Unavailable";
            if (s.Domain == "binary_sensor")
                return s.IsOn ? "Yes" : "No";

            double num;
            if (double.TryParse(s.State, NumberStyles.Float,
                CultureInfo.InvariantCulture, out num))
            {
                string unit = s.Attr("unit_of_measurement");
                // Values with magnitude 100 or more are rounded to whole numbers, so 1234.56 gives
                // "1235". Smaller values keep up to two decimals, so 3.14159 gives "3.14" and 2.50
                // gives "2.5".
                string n = Math.Abs(num) >= 100
                    ? Math.Round(num).ToString("0", CultureInfo.InvariantCulture)
                    : Math.Round(num, 2).ToString("0.##", CultureInfo.InvariantCulture);
                if (unit.Length == 0) return n;
                // Units beginning with % or ° attach directly, as in "45%" or "21.5°C". Other
                // units get a space, as in "230 V".
                return n + (unit.StartsWith("%") || unit.StartsWith("°")
                    ? unit : " " + unit);
            }
            return Pretty(s.State);
        }

        // Sort rank: status first, then headline readings, then lifetime energy, then the rest.
        private int Rank(HaState s)
        {
            // The order of checks matters. "x_session_energy" must match rank 3 before the general
            // "_energy" test would give it 4.
            string id = s.EntityId;
            if (id.EndsWith("_status")) return 0;
            if (id.EndsWith("vehicle_connected")) return 1;
            if (id.EndsWith("contactor_closed")) return 2;
            if (id.EndsWith("session_energy")) return 3;
            if (id.EndsWith("_energy")) return 4;
            return 10;
        }

        private List<HaState> OrderedLocked()
        {
            List<HaState> list = new List<HaState>(_members.Values);
            // Members are ordered by rank and then by name, ignoring case. Members with equal
            // ranks and names may come out in either order.
            list.Sort(delegate (HaState a, HaState b)
            {
                int ra = Rank(a), rb = Rank(b);
                if (ra != rb) return ra.CompareTo(rb);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        internal static string XmlEscape(string t)
        {
            // "&" is replaced first so the entities added by later replacements are not escaped
            // twice.
            return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;")
                            .Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private void RebuildLocked()
        {
            // Must run under _lock, because it reads _members and writes _ui, MainIcon and
            // MainStatus.
            List<HaState> ordered = OrderedLocked();
            _statusBase = "...";

            // The first "_status" member in sorted order, meaning the lowest name, supplies the
            // tile status.
            foreach (HaState s in ordered)
            {
                if (s.EntityId.EndsWith("_status"))
                {
                    _statusBase = ValueText(s);
                    break;
                }
            }
            // Without a status member, the status shows the first temperature and first humidity
            // readings joined by " · ", for example "21.5°C · 45%". Failing both, it shows the
            // first sorted member's value.
            if (ordered.Count > 0 && _statusBase == "...")
            {
                List<string> parts = new List<string>();
                foreach (string dc in new string[] { "temperature", "humidity" })
                    foreach (HaState s in ordered)
                        if (s.Attr("device_class") == dc)
                        {
                            parts.Add(ValueText(s));
                            break;
                        }
                _statusBase = parts.Count > 0
                    ? string.Join(" · ", parts.ToArray())
                    : ValueText(ordered[0]);
            }

            // An empty custom icon means the built-in icGenericDevice.
            string newIcon = string.IsNullOrEmpty(_customIcon)
                ? "icGenericDevice" : _customIcon;
            if (MainIcon != newIcon)
            {
                MainIcon = newIcon;
                if (_attached) Notify("mainIcon", newIcon);
            }

            // The UI is regenerated on every rebuild, but it is stored and announced only when the
            // XML text differs.
            string newUi = BuildUi();
            if (newUi != _ui)
            {
                _ui = newUi;
                if (_attached) Notify("extension:uiDefinition", _ui);
            }

            if (MainStatus != _statusBase)
            {
                MainStatus = _statusBase;
                if (_attached) Notify("mainStatus", _statusBase);
            }
        }

        private void Notify(string id, string value)
        {
            try
            {
                // Any exception from the notification is swallowed, so a failed push does not
                // abort the rebuild.
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
            catch (Exception) { }
        }

        private string BuildUi()
        {
            if (!_rich) return BuildListUi();
            return BuildRichUi();
        }

        // Single-screen member list.
        private string BuildListUi()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_label))
                sb.Append("<subheader id=\"hdrLabel\" label=\"" + XmlEscape(_label) + "\"/>");

            if (_members.Count == 0)
                sb.Append("<subheader id=\"hdrWait\" label=\"Waiting for Home Assistant...\"/>");

            // Rows get ids row0, row1 and so on, in sort order.
            int n = 0;
            foreach (HaState s in OrderedLocked())
            {
                sb.Append("<subheader id=\"row" + n + "\" label=\""
                    + XmlEscape(ShortName(s) + ": " + ValueText(s)) + "\"/>");
                n++;
            }

            // The tile's icon, status and title are bindings to the mainIcon, mainStatus and
            // mainTitle properties. The show flags are written as "#true" or "#false".
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/" +
                "ExtensionsSchemaDefinition_v1_0.xsd\"><version ver=\"1.0\"/>" +
                "<tile icon=\"{mainIcon}\" status=\"{mainStatus}\" navigation=\"show:MainPage\" " +
                "showinhomepage=\"#" + (_showHome ? "true" : "false") +
                "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>" +
                "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" " +
                "title=\"{mainTitle}\"><controls>" + sb.ToString() +
                "</controls></layout></layouts></uidefinition>";
        }

        internal static string Card(string id, string title, string line1, string line2)
        {
            // id is inserted without escaping, while title and lines are escaped. line2label is
            // left out when line2 is null or empty.
            return "<textdisplay id=\"" + id + "\" title=\"" + XmlEscape(title) +
                "\" line1label=\"" + XmlEscape(line1) + "\"" +
                (string.IsNullOrEmpty(line2) ? "" : " line2label=\"" + XmlEscape(line2) + "\"") + "/>";
        }

        internal static string Section(string id, string header, List<string> cards)
        {
            // With no cards, the section yields an empty string, so its header is left out as
            // well.
            if (cards.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append("<subheader id=\"" + id + "Hdr\" label=\"" + XmlEscape(header) + "\"/>");
            sb.Append("<controlgroup>");
            foreach (string c in cards) sb.Append(c);
            sb.Append("</controlgroup>");
            return sb.ToString();
        }

        // Sectioned dashboard. Members are placed by entity/device_class into
        // Status / Energy / Grid / Phases / Climate-Temps / Other groups; per-phase sensors
        // (…_phase_a_current / _phase_a_power) fold into one card per phase.
        // uidefinition version 3.0. Empty groups are omitted.
        private string BuildRichUi()
        {
            List<HaState> ordered = OrderedLocked();
            var status = new List<string>();
            var energy = new List<string>();
            var gridC = new List<string>();
            var temps = new List<string>();
            var other = new List<string>();
            // Phase letter maps to a pair: slot 0 holds the current member and slot 1 any other
            // member of that phase.
            var phase = new Dictionary<string, HaState[]>();   // "A" -> [current, power]
            int seq = 0;

            // Automatic card naming. When a group exposes exactly ONE temperature, humidity or
            // battery sensor, label the card with the device_class itself ("Temperature") instead
            // of the entity's name. Tiles with more than one field of a class keep their names.
            var dcCount = new Dictionary<string, int>();
            // Counts members per device_class across the whole group, including the per-phase
            // sensors.
            foreach (HaState s in ordered)
            {
                string d = s.Attr("device_class");
                int c;
                dcCount.TryGetValue(d, out c); dcCount[d] = c + 1;
            }

            foreach (HaState s in ordered)
            {
                seq++;
                string id = s.EntityId; string dc = s.Attr("device_class");
                string title = ShortName(s);
                // When, for example, the only battery member exists, its card is titled "Battery"
                // instead of its short name.
                if (dc == "temperature" || dc == "humidity" || dc == "battery")
                    if (dcCount[dc] == 1)
                        title = char.ToUpperInvariant(dc[0]) + dc.Substring(1);
                // per-phase detection: some_sensor_phase_x_current / _phase_a_power / ..._a
                int i = id.IndexOf("_phase_");
                // The letter is the character right after "_phase_", and the bounds check makes
                // sure it exists. "x_phase_b_current" becomes "B". Phase members are kept out of
                // every other section.
                if (i >= 0 && i + 7 < id.Length)
                {
                    string letter = id.Substring(i + 7, 1).ToUpperInvariant();
                    HaState[] pr;
                    if (!phase.TryGetValue(letter, out pr)) { pr = new HaState[2]; phase[letter] = pr; }
                    // A later member of the same phase and slot overwrites an earlier one.
                    if (dc == "current") pr[0] = s; else pr[1] = s;
                    continue;
                }
                string card = Card("c" + seq, title, ValueText(s), null);
                // The first matching rule wins. A binary or "_status" member goes to Status even
                // if its device_class is energy or temperature.
                if (s.Domain == "binary_sensor" || id.EndsWith("_status")) status.Add(card);
                else if (dc == "energy" || dc == "power") energy.Add(card);
                else if (dc == "voltage" || dc == "frequency") gridC.Add(card);
                else if (dc == "temperature" || dc == "humidity") temps.Add(card);
                else other.Add(card);
            }

            // Build the per-phase cards.
            var phases = new List<string>();
            var keys = new List<string>(phase.Keys);
            // Ordinal sorting gives the order A, B, C.
            keys.Sort(StringComparer.Ordinal);
            foreach (string ph in keys)
            {
                HaState[] pr = phase[ph];
                // A phase with no current member shows "--". A phase with no power-slot member
                // gets no second line.
                phases.Add(Card("ph" + ph, "Phase " + ph,
                    pr[0] != null ? ValueText(pr[0]) : "--",
                    pr[1] != null ? ValueText(pr[1]) : null));
            }

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_label))
                sb.Append("<subheader id=\"hdrLabel\" label=\"" + XmlEscape(_label) + "\"/>");
            if (ordered.Count == 0)
                sb.Append("<subheader id=\"hdrWait\" label=\"Waiting for Home Assistant...\"/>");

            sb.Append(Section("sStatus", "Status", status));
            sb.Append(Section("sEnergy", "Energy", energy));
            sb.Append(Section("sGrid", "Grid", gridC));
            sb.Append(Section("sPhase", "Phases", phases));
            // The header reads "Climate" when any member has the humidity device_class, and
            // "Temperatures" otherwise.
            sb.Append(Section("sTemp", dcCount.ContainsKey("humidity") ? "Climate" : "Temperatures", temps));
            sb.Append(Section("sOther", "Other", other));

            // Same envelope as the list layout, but it declares version 3.0.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/" +
                "ExtensionsSchemaDefinition_v1_0.xsd\"><version ver=\"3.0\"/>" +
                "<tile icon=\"{mainIcon}\" status=\"{mainStatus}\" navigation=\"show:MainPage\" " +
                "showinhomepage=\"#" + (_showHome ? "true" : "false") +
                "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>" +
                "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" " +
                "title=\"{mainTitle}\"><controls>" + sb.ToString() +
                "</controls></layout></layouts></uidefinition>";
        }
    }
}
