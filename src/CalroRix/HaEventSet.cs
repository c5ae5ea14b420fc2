/*
 * Keeps per-device manually raised trigger events, plus the rules the device classes use to read
 * Home Assistant states. HaEventSet registers one event and one test command per key through
 * callbacks its owner supplies, and later raises the event by that key. A lock guards its map, so
 * registration and raising may come from different threads. HaEventRules holds no state: it
 * filters placeholder states, parses numbers independently of culture and picks the on/off event
 * names for a binary sensor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace CalroRix
{
    /// <summary>
    /// Per-device trigger events. Each event is a manually raised event
    /// with a matching "Test - ..." command that fires it.
    /// </summary>
    internal sealed class HaEventSet
    {
        /// <summary>
        /// Registration callbacks from the owning entity; HaEventSet never registers with the SDK
        /// directly, so the owner decides where the event and command land.
        /// </summary>
        private readonly Action<string, ManuallyRaisedEventInstance> _addEvent;
        private readonly Action<string, CommandInstance> _addCommand;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by the caller's raw key, not the sanitized id, so Raise must be given the same key
        /// that was passed to Ensure.
        /// </summary>
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events =
            new Dictionary<string, ManuallyRaisedEventInstance>();

        internal HaEventSet(Action<string, ManuallyRaisedEventInstance> addEvent,
                            Action<string, CommandInstance> addCommand)
        {
            _addEvent = addEvent;
            _addCommand = addCommand;
        }

        /// <summary>Lowercase letters/digits; everything else becomes "_".</summary>
        internal static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            return sb.ToString();
        }

        /// <summary>Create the event plus its "Test - &lt;name&gt;" command.
        /// Idempotent; returns true if created.</summary>
        internal bool Ensure(string key, string name)
        {
            lock (_lock)
            {
                // A repeated key returns false before anything is built, so the owner's callbacks
                // run at most once per key.
                if (_events.ContainsKey(key)) return false;
                var evId = "evt:" + Sanitize(key);
                var eventDef = new DriverEntityEventDefinition(
                    new Dictionary<string, DriverEntityPropertyDefinition>(),
                    new DriverEntityLocalizedString(name));
                var inst = new ManuallyRaisedEventInstance(evId, eventDef,
                    new DriverEntityEventMetadata(true, new List<string>()));
                _addEvent(evId, inst);
                // The event is stored under the raw key here, which is what the test command's
                // Raise(key) later looks up.
                _events[key] = inst;

                var cmdId = "test:" + Sanitize(key);
                var cmdDef = new DriverEntityCommandDefinition(
                    new Dictionary<string, DriverEntityParameterDefinition>(),
                    null, null, new DriverEntityLocalizedString("Test - " + name));
                // The command captures the raw key, so pressing "Test - name" goes through the
                // same Raise path as a real state change.
                _addCommand(cmdId, new HaTestEventCommand(cmdId, cmdDef,
                    new DriverEntityCommandMetadata(true, false),
                    () => Raise(key)));
                return true;
            }
        }

        /// <summary>Fire the named event. No-op until Ensure created it.</summary>
        internal void Raise(string key)
        {
            ManuallyRaisedEventInstance inst;
            // Only the lookup is locked; the event is raised after the lock is released, so the
            // SDK call never runs while the lock is held, and any exception from it is swallowed.
            lock (_lock) { if (!_events.TryGetValue(key, out inst)) return; }
            try { inst.RaiseEvent(null); }
            catch (Exception) { }
        }
    }

    /// <summary>Event recognition rules shared by the device classes.</summary>
    internal static class HaEventRules
    {
        /// <summary>A real reading — not unavailable / unknown / empty.</summary>
        internal static bool Valid(string state)
        {
            // The comparison ignores case, so "Unknown" and "UNAVAILABLE" are rejected as well as
            // null and "".
            return !string.IsNullOrEmpty(state)
                && !string.Equals(state, "unavailable", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(state, "unknown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses with the invariant culture and float style, so "21.5" and "-1e3" parse the same
        /// on any locale while "21,5" fails; on failure d is 0.
        /// </summary>
        internal static bool Number(string state, out double d)
        {
            return double.TryParse(state, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        /// <summary>The event-name pair (on, off) for a binary sensor.
        /// Doorbell entity ids and ids ending in "_detected" are named from
        /// the entity itself; otherwise the device_class picks the pair,
        /// and unknown classes fall back to "Turned On"/"Turned Off".</summary>
        internal static string[] BinaryNames(string deviceClass, string entityId, string friendlyName)
        {
            string id = (entityId ?? "").ToLowerInvariant();
            // The doorbell check comes first and ignores case, since the id is lowercased, so an
            // id such as "binary_sensor.doorbell_detected" gets the doorbell names rather than the
            // "_detected" rule.
            if (id.Contains("doorbell"))
                return new[] { "Doorbell Pressed", "Doorbell Released" };
            if (id.EndsWith("_detected") && !string.IsNullOrEmpty(friendlyName))
            {
                // Example: "Person Detected" gives ("Person Detected", "Person Cleared"); a name
                // without "detected" keeps itself and adds " (cleared)" for off. An empty friendly
                // name skips this branch.
                string cleared = friendlyName.Replace("detected", "cleared").Replace("Detected", "Cleared");
                if (cleared == friendlyName) cleared = friendlyName + " (cleared)";
                return new[] { friendlyName, cleared };
            }
            switch ((deviceClass ?? "").ToLowerInvariant())
            {
                case "motion": return new[] { "Motion Detected", "Motion Cleared" };
                case "occupancy":
                case "presence": return new[] { "Occupied", "Cleared" };
                case "window":
                case "door":
                case "opening":
                case "garage_door": return new[] { "Opened", "Closed" };
                case "plug": return new[] { "Plugged In", "Unplugged" };
                case "battery_charging": return new[] { "Charging Started", "Charging Stopped" };
                case "safety":
                case "problem":
                case "smoke":
                case "gas":
                case "carbon_monoxide": return new[] { "Problem Detected", "Problem Cleared" };
                case "connectivity": return new[] { "Connected", "Disconnected" };
                case "moisture": return new[] { "Wet", "Dry" };
                // The on state of a "lock" sensor is paired with "Unlocked", so the first name
                // here is Unlocked.
                case "lock": return new[] { "Unlocked", "Locked" };
                default: return new[] { "Turned On", "Turned Off" };
            }
        }
    }
}
