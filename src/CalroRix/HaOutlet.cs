/*
 * Presents one Home Assistant switch as a driver entity whose tile toggles it, whose page offers
 * on, off and a timed reboot, and which can show a paired power reading. Commands go out through
 * the supplied sink after the local state has already been set. Apply, ApplyPower and the sink's
 * outcome callback feed state back in. All displayed values sit in fields guarded by one lock;
 * SetInner and PushStatus rebuild the icon, status text and page XML from them and push changes
 * only after MarkAttached. Tile options are applied through a configuration controller built in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace CalroRix
{
    /// <summary>
    /// Home Assistant outlet / switch. The tile action toggles the switch;
    /// Reboot turns it off, waits a configurable number of seconds, then
    /// switches it back on. Optionally shows the paired power sensor's draw
    /// on the control page (rich tile).
    /// </summary>
    public sealed class HaOutlet : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Seconds the outlet stays off during Reboot; configuration clamps it to 1..120, and it is
        /// read under the lock when the timer is armed.
        /// </summary>
        private int _rebootSeconds = 5;
        private string _ui;
        private bool _showHome;
        private bool _showRoom = true;
        private bool _clickable = true;
        private string _customIcon = "";
        private string _label = "";
        private bool _rich = true;
        private readonly object _lock = new object();
        private readonly string _entityId;
        private readonly HaCommandSink _send;
        /// <summary>
        /// _attached gates every change notification; before MarkAttached, properties are only
        /// assigned.
        /// </summary>
        private bool _attached, _on;
        /// <summary>
        /// The on/off text plus the power reading, before Compose appends the result note.
        /// </summary>
        private string _statusBase = "Off";
        /// <summary>
        /// One-shot timer for the pending turn-on of a Reboot; each Reboot replaces it.
        /// </summary>
        private Timer _rebootTimer;
        private string _powerText = "";
        private readonly HaEventSet _ev;
        /// <summary>
        /// Null until the first state arrives, so that first known state raises no on/off event;
        /// only later changes do.
        /// </summary>
        private bool? _prevOn;
        /// <summary>
        /// Set on the first ApplyPower call and never cleared in this class; while set, the rich
        /// page shows a Power Use row.
        /// </summary>
        private bool _powerLinked;

        private static string XmlEscape(string t)
        {
            // Ampersands are replaced first. Replacing them later would turn the "&lt;" just
            // produced into "&amp;lt;". Null becomes empty. Single quotes are left alone, since
            // every attribute built here is double-quoted.
            return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private string BuildUi()
        {
            if (!_rich) return BuildPlainUi();
            return BuildRichUi();
        }

        private string BuildRichUi()
        {
            // When the sensor is linked but has no parsed reading, the row shows "--"; when it is
            // not linked, nothing is shown.
            string power = _powerLinked ? (_powerText.Length > 0 ? _powerText : "--") : "";
            string stateText = _on ? "On" : "Off";
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_label))
                sb.Append("<subheader id=\"hdrLabel\" label=\"" + XmlEscape(_label) + "\"/>");
            sb.Append("<subheader id=\"sStatusHdr\" label=\"Status\"/><controlgroup>");
            sb.Append("<textdisplay id=\"cState\" title=\"Outlet\" line1label=\"" + stateText + "\"/>");
            if (_powerLinked)
                sb.Append("<textdisplay id=\"cPower\" title=\"Power Use\" line1label=\"" + XmlEscape(_on ? power : "Off") + "\"/>");
            sb.Append("</controlgroup>");
            sb.Append("<subheader id=\"sCtlHdr\" label=\"Controls\"/><controlgroup>");
            sb.Append("<button id=\"btnOn\" label=\"Turn On\" action=\"command:on\" icon=\"icPowerOn\"/>");
            sb.Append("<button id=\"btnOff\" label=\"Turn Off\" action=\"command:off\" icon=\"icPowerOff\"/>");
            sb.Append("<button id=\"btnReboot\" label=\"Reboot\" action=\"command:reboot\" icon=\"icSettings\"/>");
            sb.Append("</controlgroup>");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                   "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                   "xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\">" +
                   "<version ver=\"3.0\"/><tile icon=\"" + (string.IsNullOrEmpty(_customIcon) ? "{mainIcon}" : _customIcon) +
                   "\" status=\"{mainStatus}\" " + (_clickable ? "action=\"command:toggle\" " : "") + "navigation=\"show:MainPage\" showinhomepage=\"#" + (_showHome ? "true" : "false") +
                   "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>" +
                   "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\">" +
                   "<controls>" + sb + "</controls>" +
                   "</layout></layouts></uidefinition>";
        }

        private string BuildPlainUi()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                   "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                   "xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\">" +
                   "<version ver=\"1.0\"/><tile icon=\"" + (string.IsNullOrEmpty(_customIcon) ? "{mainIcon}" : _customIcon) +
                   "\" status=\"{mainStatus}\" " + (_clickable ? "action=\"command:toggle\" " : "") + "navigation=\"show:MainPage\" showinhomepage=\"#" + (_showHome ? "true" : "false") +
                   "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/>" +
                   "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\">" +
                   "<controls>" +
                   (string.IsNullOrEmpty(_label) ? "" : "<subheader id=\"hdrLabel\" label=\"" + XmlEscape(_label) + "\"/>") +
                   "<buttongroup id=\"bg1\">" +
                   "<button id=\"btnOn\" label=\"On\" action=\"command:on\" icon=\"icPowerOn\"/>" +
                   "<button id=\"btnOff\" label=\"Off\" action=\"command:off\" icon=\"icPowerOff\"/>" +
                   "</buttongroup>" +
                   "<button id=\"btnReboot\" label=\"Reboot\" action=\"command:reboot\" icon=\"icSettings\"/>" +
                   "</controls></layout></layouts></uidefinition>";
        }

        private string IconFor(bool on) { return IconFor(_customIcon, on); }

        /// <summary>
        /// Example: an empty custom icon gives icPowerOn or icPowerOff, while "icLight" is returned
        /// for both states.
        /// </summary>
        internal static string IconFor(string customIcon, bool on) { return string.IsNullOrEmpty(customIcon) ? (on ? "icPowerOn" : "icPowerOff") : customIcon; }

        internal HaOutlet(string controllerId, string entityId, string name, HaCommandSink send, DataDrivenConfigurationControllerArgs baseArgs)
            : base(controllerId)
        {
            _entityId = entityId;
            _send = send;
            // Events are wired to this entity, and "on"/"off" exist before any state arrives so
            // Set can raise them from the first change.
            _ev = new HaEventSet(
                (id, e) => AddEvent(this, id, e),
                (id, cmd) => AddCommand(this, id, cmd));
            _ev.Ensure("on", "Turned On");
            _ev.Ensure("off", "Turned Off");
            MainTitle = name ?? entityId;
            // Properties are assigned directly because _attached is still false, so nothing is
            // notified yet.
            _ui = BuildUi();
            MainIcon = IconFor(false);
            MainStatus = "Off";
            LastResult = "";
            Online = true;
            Ready = true;

            AddUiCommand("toggle", "Toggle", () => Toggle());
            AddUiCommand("on", "Turn On", () => Command(true));
            AddUiCommand("off", "Turn Off", () => Command(false));
            AddUiCommand("reboot", "Reboot", () => DoReboot());

            // A failure to register the extension command is ignored, so the entity is still built
            // without it.
            try { AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, baseArgs.Logger)); }
            catch (Exception) { }

            ConfigurationController = BuildConfiguration(baseArgs, controllerId);
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        private static ConfigurationItemDefinition Item(string id, string title, string description,
                string valueType, string def, bool required)
        {
            // Every item is persistent and starts with its current value equal to its default.
            return new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                Required = required,
                Persistent = true,
                DefaultValue = def,
                CurrentValue = def,
                UsageContext = "Generic.Prompt",
                ValueType = valueType,
            };
        }

        private DataDrivenConfigurationController BuildConfiguration(
                DataDrivenConfigurationControllerArgs baseArgs, string controllerId)
        {
            var items = new List<ConfigurationItemDefinition>();
            items.Add(Item("ShowInRoom", "Show on Room Page",
                "Show this outlet's tile on its room's page.", "Boolean", "true", false));
            items.Add(Item("ShowInHome", "Show on Home Page",
                "Also show this outlet's tile on the Home page.", "Boolean", "false", false));
            items.Add(Item("TileClickable", "Tapping the Tile Operates the Outlet",
                "On: tapping the tile toggles the outlet. Off: tapping only opens the tile page.", "Boolean", "true", false));
            items.Add(Item("TileIcon", "Tile Icon (optional)",
                "Crestron icon name for the tile, for example icPowerOn. Leave empty for the default power icons (On / Off).", "String", "", false));
            items.Add(Item("TileLabel", "Tile Page Label (optional)",
                "Text shown at the top of the tile page.", "String", "", false));
            var reboot = Item("RebootSeconds", "Reboot: Seconds Off", "How long the outlet stays off during a Reboot before it is switched back on.", "Number", "5", true);
            // Bounds for the settings UI; ApplyConfiguration clamps the value again on its own.
            reboot.MinValue = 1; reboot.MaxValue = 120;
            items.Add(reboot);
            var step = new ConfigurationStepDefinition();
            step.StepId = "Options";
            step.Items = new List<string> { "ShowInRoom", "ShowInHome", "TileClickable", "TileIcon", "TileLabel", "RebootSeconds" };
            step.NextStep = null;
            var def = new ConfigurationStepsDefinition();
            def.Items = items;
            def.Steps = new List<ConfigurationStepDefinition> { step };
            def.FirstStep = "Options";
            // Only the apply hook is supplied; the other two hooks are null.
            return new DelegateDataDrivenConfigurationController(
                new DataDrivenConfigurationControllerArgs(baseArgs.DeviceModel, controllerId,
                    def, null, null, null, baseArgs.Logger),
                ApplyConfiguration, null, null);
        }

        private ConfigurationItemErrors ApplyConfiguration(
                DataDrivenConfigurationController.ApplyConfigurationAction action,
                string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Only Initialize and RefreshItems change anything; every action, these included,
            // returns null.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Initialize ||
                action == DataDrivenConfigurationController.ApplyConfigurationAction.RefreshItems)
            {
                DriverEntityValue? rb;
                if (values.TryGetValue("RebootSeconds", out rb) && rb.HasValue)
                {
                    // Read as a long, narrowed to int, then clamped: 0 becomes 1 and 300 becomes
                    // 120.
                    int rs = (int)rb.Value.GetValue<long>();
                    if (rs < 1) rs = 1; if (rs > 120) rs = 120;
                    lock (_lock) { _rebootSeconds = rs; }
                }
                lock (_lock)
                {
                    DriverEntityValue? iv;
                    bool chg = false;
                    // Each option sets chg only when its value actually differs, so unchanged
                    // settings push nothing.
                    if (values.TryGetValue("ShowInRoom", out iv) && iv.HasValue) { bool x = iv.Value.GetValue<bool>(); if (x != _showRoom) { _showRoom = x; chg = true; } }
                    if (values.TryGetValue("ShowInHome", out iv) && iv.HasValue) { bool x = iv.Value.GetValue<bool>(); if (x != _showHome) { _showHome = x; chg = true; } }
                    if (values.TryGetValue("TileClickable", out iv) && iv.HasValue) { bool x = iv.Value.GetValue<bool>(); if (x != _clickable) { _clickable = x; chg = true; } }
                    // Tile icon / label presentation options.
                    if (values.TryGetValue("TileIcon", out iv) && iv.HasValue) { string x = (iv.Value.GetValue<string>() ?? "").Trim(); if (x != _customIcon) { _customIcon = x; chg = true; } }
                    if (values.TryGetValue("TileLabel", out iv) && iv.HasValue) { string x = (iv.Value.GetValue<string>() ?? "").Trim(); if (x != _label) { _label = x; chg = true; } }
                    // A change rebuilds both the icon and the page XML from current state; the
                    // page is pushed even if the icon stayed the same.
                    if (chg)
                    {
                        var newIcon = IconFor(_on);
                        if (MainIcon != newIcon) { MainIcon = newIcon; if (_attached) Notify("mainIcon", newIcon); }
                        _ui = BuildUi();
                        if (_attached) Notify("extension:uiDefinition", _ui);
                    }
                }
            }
            return null;
        }

        // --- Crestron required items ---
        [EntityProperty(Id = "onlineIndicator:isOnline")] public bool Online { get; private set; }
        [EntityProperty(Id = "readyIndicator:isReady")] public bool Ready { get; private set; }
        /// <summary>
        /// Read under the lock because configuration, state and power updates all replace _ui.
        /// </summary>
        [EntityProperty(Id = "extension:uiDefinition")] public string UiDefinition { get { lock (_lock) return _ui; } }
        [EntityProperty(Id = "mainIcon")] public string MainIcon { get; private set; }
        [EntityProperty(Id = "mainStatus")] public string MainStatus { get; private set; }
        [EntityProperty(Id = "mainTitle")] public string MainTitle { get; private set; }
        [EntityProperty(Id = "lastResult")] public string LastResult { get; private set; }

        private void AddUiCommand(string id, string title, Action run) { AddCommand(this, id, UiCommand(id, title, run)); }

        /// <summary>
        /// Exceptions from run are swallowed and the callback always reports Completed, so the
        /// caller never sees a failure from this command.
        /// </summary>
        internal static CommandInstance UiCommand(string id, string title, Action run)
        {
            var def = new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(title));
            var cmd = new DelegateCommandInstance(id, def, new DriverEntityCommandMetadata(true, false),
                (cid, inst, args, tl, cb) =>
                {
                    try { run(); } catch (Exception) { }
                    if (cb != null) cb(DriverEntityCommandResult.Completed);
                }, new string[0]);
            return cmd;
        }

        private void DoReboot()
        {
            // The off command goes out at once. The timer then sends on after _rebootSeconds, for
            // example 5 s as 5000 ms, and fires only once.
            Command(false);
            lock (_lock)
            {
                // Disposing the previous timer makes a second Reboot restart the countdown rather
                // than queue a second turn-on.
                if (_rebootTimer != null) _rebootTimer.Dispose();
                _rebootTimer = new Timer(_ => { try { Command(true); } catch { } }, null, _rebootSeconds * 1000, Timeout.Infinite);
            }
        }

        private void Toggle()
        {
            // Only the read is locked; Command takes the lock itself through SetResult and
            // SetInner.
            bool cur; lock (_lock) cur = _on;
            Command(!cur);
        }

        /// <summary>Record the latest command outcome and refresh the
        /// tile status.</summary>
        private void SetResult(string text)
        {
            lock (_lock)
            {
                // LastResult is the note that Compose appends, so the PushStatus call below
                // refreshes the tile's status text.
                LastResult = text;
                if (_attached) Notify("lastResult", text);
                PushStatus();
            }
        }

        private void Command(bool on)
        {
            string dir = on ? "turn_on" : "turn_off";
            // Show the status before the command leaves.
            SetResult("pressed");
            // Local state is set before sending, so the tile shows the requested state at once; a
            // later Apply with the state Home Assistant reports overwrites it.
            try { Set(on); } catch (Exception ex) { SetResult("state err " + ex.Message); }
            try
            {
                // Sent as homeassistant turn_on/turn_off with no data; the outcome text the sink
                // reports replaces "pressed" through SetResult.
                _send(_entityId, "homeassistant", dir, null,
                    outcome => { SetResult(outcome); });
            }
            catch (Exception ex) { SetResult("send err " + ex.Message); }
        }

        internal void MarkAttached() { lock (_lock) _attached = true; }

        /// <summary>The paired power sensor's reading, shown on the rich
        /// tile page.</summary>
        internal void ApplyPower(HaState p)
        {
            string txt = "";
            // Unavailable or "unknown" readings, and text that fails to parse, leave txt empty,
            // which the rich page shows as "--".
            if (!p.Unavailable && p.State != "unknown")
            {
                double v;
                if (double.TryParse(p.State, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                {
                    string unit = p.Attr("unit_of_measurement");
                    if (unit.Length == 0) unit = "W";
                    // Example: 153.6 gives "154 W", 12.34 gives "12.3 W" and 5.0 gives "5 W"; the
                    // unit comes from the sensor, or is W when the sensor has none.
                    txt = (v >= 100 ? Math.Round(v).ToString("0") : Math.Round(v, 1).ToString("0.#")) + " " + unit;
                }
            }
            lock (_lock)
            {
                bool linkChanged = !_powerLinked;
                // Nothing happens when the text is unchanged and the power row is already shown.
                if (_powerText == txt && !linkChanged) return;
                _powerLinked = true;
                _powerText = txt;
                // This re-applies the current on/off, still under the lock so a switch made
                // meanwhile is not overwritten, and the status text and the tile page pick up the
                // new reading. It raises no event: the state is the one already recorded.
                SetInner(_on);
            }
        }

        /// <summary>Apply HA's current outlet state: reachability plus on/off.</summary>
        internal void Apply(HaState s)
        {
            // The title is updated even when the state is unavailable.
            SetTitle(s.Name);
            bool unavailable = string.Equals(s.State, "unavailable", StringComparison.OrdinalIgnoreCase);
            // Online and Ready both follow reachability.
            SetOnline(!unavailable);
            if (unavailable) return;    // hold the last known on/off
            Set(s.IsOn);
        }

        private void SetTitle(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_lock)
            {
                if (MainTitle == name) return;
                MainTitle = name;
                if (_attached) Notify("mainTitle", name);
            }
        }

        private void SetOnline(bool online)
        {
            lock (_lock)
            {
                // Both flags always change together, so one check covers them.
                if (Online == online && Ready == online) return;
                Online = online;
                Ready = online;
                if (!_attached) return;
                try
                {
                    NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
                    NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(online));
                }
                catch (Exception) { }
            }
        }

        private void Notify(string id, string value)
        {
            // Notification failures are swallowed so that state updates carry on.
            try { NotifyPropertyChanged(id, new DriverEntityValue(value)); }
            catch (Exception) { }
        }

        private void Set(bool on)
        {
            string raise = SetInner(on);
            // Raised after SetInner has released the lock and all state is updated.
            if (raise != null) _ev.Raise(raise);
        }

        private string SetInner(bool on)
        {
            lock (_lock)
            {
                string raise = null;
                // Example: off then on raises "on"; on then on raises nothing.
                if (_prevOn.HasValue && _prevOn.Value != on) raise = on ? "on" : "off";
                _prevOn = on;
                _on = on;
                string newIcon = IconFor(on);
                // Example: on with a power text of "154 W" gives "On · 154 W".
                _statusBase = (on ? "On" : "Off") +
                              (_powerText.Length > 0 ? " · " + _powerText : "");
                bool iconChanged = MainIcon != newIcon;
                MainIcon = newIcon;
                string newUi = BuildUi();
                bool uiChanged = newUi != _ui;
                _ui = newUi;
                // Before attach, MainStatus is only assigned, so the first read already holds the
                // current text.
                if (!_attached) { MainStatus = Compose(); return raise; }
                if (uiChanged) Notify("extension:uiDefinition", _ui);
                if (iconChanged) Notify("mainIcon", newIcon);
                PushStatus();
                return raise;
            }
        }

        private string Compose()
        {
            // A non-empty HaLic.Note takes precedence over LastResult. Example: "On · 154 W" with
            // the result "pressed" gives "On · 154 W | pressed".
            string note = !string.IsNullOrEmpty(HaLic.Note) ? HaLic.Note : LastResult;
            return string.IsNullOrEmpty(note) ? _statusBase : _statusBase + " | " + note;
        }

        internal void RefreshStatus()
        {
            // Recomposes and pushes the status under the lock for callers outside the state and
            // command paths.
            lock (_lock) PushStatus();
        }

        /// <summary>
        /// Expects the caller to hold _lock; every caller shown does.
        /// </summary>
        private void PushStatus()
        {
            string value = Compose();
            // Unchanged text sends no notification.
            if (MainStatus == value) return;
            MainStatus = value;
            if (_attached) Notify("mainStatus", value);
        }
    }

    /// <summary>A "Test - ..." command that fires its manual event.</summary>
    internal sealed class HaTestEventCommand : CommandInstance
    {
        private readonly Action _run;
        public HaTestEventCommand(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, Action run)
            : base(id, definition, metadata, new string[0]) { _run = run; }
        /// <summary>
        /// Unlike UiCommand, an exception here is reported as Failure.
        /// </summary>
        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            try { _run(); resultCallback(DriverEntityCommandResult.Completed); }
            catch (Exception) { resultCallback(DriverEntityCommandResult.Failure); }
        }
    }
}
