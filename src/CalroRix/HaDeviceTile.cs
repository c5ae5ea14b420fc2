using System;
using System.Collections.Generic;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace CalroRix
{
    /// <summary>
    /// Tile for a fan, humidifier, sensor, binary sensor or person. The status is the state's
    /// value text. Fans and humidifiers switch on and off (tapping the tile toggles) and show
    /// the companion sensors that discovery gives them on the tile page; the others only report.
    /// Events come per state change, as on the group tile.
    /// </summary>
    public sealed class HaDeviceTile : ReflectedAttributeDriverEntity
    {
        private readonly object _lock = new object();
        private readonly string _entityId;
        private readonly HaCommandSink _send;
        private readonly bool _switchable;
        private readonly HaEventSet _ev;
        private readonly HaMemberEvents _mem;
        private readonly Dictionary<string, HaState> _companions = new Dictionary<string, HaState>();
        private HaState _state;
        private bool _attached, _on;
        private string _ui;
        private string _lastResult = "";

        // Per-tile configuration (persisted by the processor)
        private bool _showRoom = true;
        private bool _showHome = false;
        private string _customIcon = "";
        private string _label = "";

        internal HaDeviceTile(string controllerId, string entityId, string name, string domain,
            HaCommandSink send, DataDrivenConfigurationControllerArgs baseArgs)
            : base(controllerId)
        {
            _entityId = entityId;
            _send = send;
            _switchable = domain == "fan" || domain == "humidifier";
            _ev = new HaEventSet((id, e) => AddEvent(this, id, e),
                                 (id, cmd) => AddCommand(this, id, cmd));
            _mem = new HaMemberEvents(_ev);

            MainTitle = string.IsNullOrEmpty(name) ? entityId : name;
            MainIcon = IconFor();
            MainStatus = "...";
            Online = true;
            Ready = true;
            // Built before MarkAttached, so the first page is read rather than notified.
            _ui = BuildUi();

            if (_switchable)
            {
                // These ids match the "command:..." actions in the tile XML.
                AddCommand(this, "toggle", HaOutlet.UiCommand("toggle", "Toggle", () => { bool on; lock (_lock) on = _on; Command(!on); }));
                AddCommand(this, "on", HaOutlet.UiCommand("on", "Turn On", () => Command(true)));
                AddCommand(this, "off", HaOutlet.UiCommand("off", "Turn Off", () => Command(false)));
                try { AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, baseArgs.Logger)); }
                catch (Exception) { }
            }

            ConfigurationController = HaGroupTile.BuildConfiguration(baseArgs, controllerId, ApplyConfiguration);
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

        /// <summary>Until this is called, state changes only update fields and send no notifications.</summary>
        internal void MarkAttached() { lock (_lock) { _attached = true; } }

        private ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // As on the group tile, only Finish and Initialize apply values.
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Finish &&
                action != DataDrivenConfigurationController.ApplyConfigurationAction.Initialize)
                return null;

            lock (_lock)
            {
                DriverEntityValue? v;
                if (values.TryGetValue("ShowInRoom", out v) && v.HasValue) _showRoom = v.Value.GetValue<bool>();
                if (values.TryGetValue("ShowInHome", out v) && v.HasValue) _showHome = v.Value.GetValue<bool>();
                if (values.TryGetValue("TileIcon", out v) && v.HasValue) _customIcon = (v.Value.GetValue<string>() ?? "").Trim();
                if (values.TryGetValue("TileLabel", out v) && v.HasValue) _label = (v.Value.GetValue<string>() ?? "").Trim();
                // RebuildLocked notifies only what differs, so the same values again send nothing.
                RebuildLocked();
            }
            return null;
        }

        /// <summary>HA's state of the tile's own entity: reachability, then the value.</summary>
        internal void Apply(HaState s)
        {
            string evt; bool defsChanged, attached;
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(s.Name) && MainTitle != s.Name)
                {
                    MainTitle = s.Name;
                    if (_attached) Notify("mainTitle", s.Name);
                }
                // An unavailable tile goes offline and not ready together, and holds the rest.
                bool online = !s.Unavailable;
                if (Online != online || Ready != online)
                {
                    Online = online;
                    Ready = online;
                    if (_attached)
                    {
                        try
                        {
                            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
                            NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(online));
                        }
                        catch (Exception) { }
                    }
                }
                if (!online) return;

                _state = s;
                _on = s.IsOn;
                evt = _mem.Detect(s, MainTitle, out defsChanged);
                attached = _attached;
                RebuildLocked();
            }
            Raise(evt, defsChanged, attached);
        }

        /// <summary>A sensor that discovery gave this fan or humidifier, shown on its page.</summary>
        internal void ApplyCompanion(HaState s)
        {
            string evt; bool defsChanged, attached;
            lock (_lock)
            {
                _companions[s.EntityId] = s;
                evt = _mem.Detect(s, s.Name ?? s.EntityId, out defsChanged);
                attached = _attached;
                RebuildLocked();
            }
            Raise(evt, defsChanged, attached);
        }

        // Definitions are refreshed before the event is raised, both outside the lock, as on the
        // group tile.
        private void Raise(string evt, bool defsChanged, bool attached)
        {
            if (defsChanged && attached)
            {
                try { RaiseDefinitionChangedEvent(); } catch (Exception) { }
            }
            if (evt != null) _mem.Raise(evt);
        }

        private void Command(bool on)
        {
            SetResult("pressed");
            try
            {
                // The tile follows HA's state_changed event; the outcome replaces "pressed".
                _send(_entityId, "homeassistant", on ? "turn_on" : "turn_off", null, outcome => SetResult(outcome));
            }
            catch (Exception ex) { SetResult("send err " + ex.Message); }
        }

        private void SetResult(string text)
        {
            lock (_lock)
            {
                _lastResult = text;
                PushStatus();
            }
        }

        /// <summary>Sends the status again, with HaLic.Note in place of the last command result.</summary>
        internal void RefreshStatus()
        {
            lock (_lock) PushStatus();
        }

        private string IconFor()
        {
            if (_switchable) return HaOutlet.IconFor(_customIcon, _on);
            return string.IsNullOrEmpty(_customIcon) ? "icGenericDevice" : _customIcon;
        }

        private void RebuildLocked()
        {
            string icon = IconFor();
            if (MainIcon != icon)
            {
                MainIcon = icon;
                if (_attached) Notify("mainIcon", icon);
            }
            string ui = BuildUi();
            if (ui != _ui)
            {
                _ui = ui;
                if (_attached) Notify("extension:uiDefinition", ui);
            }
            PushStatus();
        }

        /// <summary>Callers hold _lock. A status equal to the current one sends nothing.</summary>
        private void PushStatus()
        {
            string note = !string.IsNullOrEmpty(HaLic.Note) ? HaLic.Note : _lastResult;
            string value = _state == null ? "..." : HaGroupTile.ValueText(_state);
            if (!string.IsNullOrEmpty(note)) value += " | " + note;
            if (MainStatus == value) return;
            MainStatus = value;
            if (_attached) Notify("mainStatus", value);
        }

        private void Notify(string id, string value)
        {
            try { NotifyPropertyChanged(id, new DriverEntityValue(value)); }
            catch (Exception) { }
        }

        // The state, the companions (one card each) and, for fans and humidifiers, the buttons.
        private string BuildUi()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_label))
                sb.Append("<subheader id=\"hdrLabel\" label=\"" + HaGroupTile.XmlEscape(_label) + "\"/>");
            sb.Append(HaGroupTile.Section("sStatus", "Status", new List<string>
                { HaGroupTile.Card("cState", "State", _state == null ? "..." : HaGroupTile.ValueText(_state), null) }));
            var readings = new List<string>();
            foreach (HaState c in _companions.Values)
                readings.Add(HaGroupTile.Card("c" + (readings.Count + 1), c.Name ?? c.EntityId, HaGroupTile.ValueText(c), null));
            sb.Append(HaGroupTile.Section("sReadings", "Readings", readings));
            if (_switchable)
            {
                sb.Append("<subheader id=\"sCtlHdr\" label=\"Controls\"/><controlgroup>");
                sb.Append("<button id=\"btnOn\" label=\"Turn On\" action=\"command:on\" icon=\"icPowerOn\"/>");
                sb.Append("<button id=\"btnOff\" label=\"Turn Off\" action=\"command:off\" icon=\"icPowerOff\"/>");
                sb.Append("</controlgroup>");
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                   "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                   "xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\">" +
                   "<version ver=\"3.0\"/><tile icon=\"{mainIcon}\" status=\"{mainStatus}\" " +
                   (_switchable ? "action=\"command:toggle\" " : "") + "navigation=\"show:MainPage\" showinhomepage=\"#" + (_showHome ? "true" : "false") +
                   "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>" +
                   "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\">" +
                   "<controls>" + sb + "</controls>" +
                   "</layout></layouts></uidefinition>";
        }
    }
}
