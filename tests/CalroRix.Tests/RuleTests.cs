/*
 * Tests the rules the device tiles rest on, mostly without a running host. These are binary event
 * names, edge detection over member states, outlet power text, group value text and phase cards,
 * and the port fallback. S builds an HaState from an id, a state and attribute JSON, with the name
 * set to the id. Args supplies configuration arguments with only the first two fields filled.
 */
using Crestron.DeviceDrivers.SDK;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace CalroRix.Tests;

/// <summary>The rules the jobs rest on.</summary>
[Collection("cache")]
public sealed class RuleTests
{
    private static HaState S(string id, string state, string attributes = "{}")
    {
        return new HaState { EntityId = id, State = state, Name = id, Attributes = MiniJson.Parse(attributes) };
    }

    private static DataDrivenConfigurationControllerArgs Args() { return new DataDrivenConfigurationControllerArgs("m", "c", null, null, null, null, null); }

    [Fact]
    public void BinaryNames_PairsAndFallbacks()
    {
        // The doorbell in the entity id wins over the motion class.
        Assert.Equal(new[] { "Doorbell Pressed", "Doorbell Released" }, HaEventRules.BinaryNames("motion", "binary_sensor.front_doorbell", "Bell"));
        Assert.Equal(new[] { "Motion detected", "Motion cleared" }, HaEventRules.BinaryNames("motion", "binary_sensor.cam_motion_detected", "Motion detected"));
        Assert.Equal(new[] { "Person", "Person (cleared)" }, HaEventRules.BinaryNames(null, "binary_sensor.cam_person_detected", "Person"));
        // The door class gives Opened and Closed even though the id names a person.
        Assert.Equal(new[] { "Opened", "Closed" }, HaEventRules.BinaryNames("door", "binary_sensor.cam_person_detected", null));
        // The class is matched regardless of case, so LOCK gives the lock pair.
        Assert.Equal(new[] { "Unlocked", "Locked" }, HaEventRules.BinaryNames("LOCK", "binary_sensor.front", "Front"));
        // An unknown class falls back to Turned On and Turned Off.
        Assert.Equal(new[] { "Turned On", "Turned Off" }, HaEventRules.BinaryNames("strange", "binary_sensor.x", "X"));
    }

    [Fact]
    public void MemberEvents_FirstStateIsSilent_AndEdgesSkipUnavailable()
    {
        var raised = new List<string>();
        var events = new HaMemberEvents(new HaEventSet((id, e) => { }, (id, c) => { }));
        string Detect(string id, string state) { return events.Detect(S(id, state), "L", out _); }

        // The first state seen for an entity is only recorded and raises nothing.
        Assert.Null(Detect("binary_sensor.m", "on"));
        // Unavailable raises nothing and is not stored, so the later off still counts as an edge
        // from on; unknown is skipped the same way.
        Assert.Null(Detect("binary_sensor.m", "unavailable"));
        Assert.Equal("binary_sensor.m:off", Detect("binary_sensor.m", "off"));
        Assert.Null(Detect("binary_sensor.m", "off"));
        Assert.Null(Detect("binary_sensor.m", "unknown"));
        Assert.Equal("binary_sensor.m:on", Detect("binary_sensor.m", "on"));
        // A non-binary sensor is silent on first sight, and a later change is reported with the
        // suffix chg.
        Assert.Null(Detect("sensor.t", "21.5"));
        Assert.Null(Detect("sensor.w", "idle"));
        Assert.Equal("sensor.w:chg", Detect("sensor.w", "running"));
    }

    [Fact]
    public void OutletPowerText_RoundsAndFallsBackToWatts()
    {
        HaLic.Note = "";
        var outlet = new HaOutlet("o", "switch.o", "O", (a, b, c, d, e) => { }, Args());
        outlet.Apply(S("switch.o", "on"));
        // An unavailable power reading leaves the bare on or off status and shows -- on the Power
        // Use card.
        outlet.ApplyPower(S("sensor.o_power", "unavailable"));
        Assert.Equal("On", outlet.MainStatus);
        Assert.Contains("title=\"Power Use\" line1label=\"--\"", outlet.UiDefinition);
        // Examples of the rounding: 1234.56 becomes 1235 W, 12.34 becomes 12.3 W, and 5.0 drops
        // its zero to 5 W.
        foreach (var (state, text) in new[] { ("1234.56", "1235 W"), ("12.34", "12.3 W"), ("5.0", "5 W") })
        {
            outlet.ApplyPower(S("sensor.o_power", state));
            Assert.Equal("On · " + text, outlet.MainStatus);
        }
        // A unit given in the attributes is used as it is instead of W.
        outlet.ApplyPower(S("sensor.o_power", "1.5", "{\"unit_of_measurement\":\"kW\"}"));
        Assert.Equal("On · 1.5 kW", outlet.MainStatus);
    }

    [Fact]
    public void GroupValueTextAndPhaseCards()
    {
        Assert.Equal("Unavailable", HaGroupTile.ValueText(S("binary_sensor.b", "unavailable")));
        Assert.Equal("Yes", HaGroupTile.ValueText(S("binary_sensor.b", "on")));
        // As with outlet power, 1234.56 rounds to 1235, and the unit follows after a space except
        // for %, where 2.50 shows as 2.5%.
        Assert.Equal("1235 kWh", HaGroupTile.ValueText(S("sensor.e", "1234.56", "{\"unit_of_measurement\":\"kWh\"}")));
        Assert.Equal("2.5%", HaGroupTile.ValueText(S("sensor.h", "2.50", "{\"unit_of_measurement\":\"%\"}")));
        Assert.Equal("3.14", HaGroupTile.ValueText(S("sensor.p", "3.14159")));
        // A text state has its underscores turned into spaces and its first letter capitalised.
        Assert.Equal("Charging stopped", HaGroupTile.ValueText(S("sensor.s", "charging_stopped")));

        var group = new HaGroupTile("g", "group.meter", "Meter", Args());
        // Members are grouped into cards by the phase letter in their id; phase B has no current
        // reading, so its first line shows --.
        group.ApplyMember(S("sensor.meter_phase_a_current", "16", "{\"device_class\":\"current\",\"unit_of_measurement\":\"A\"}"));
        group.ApplyMember(S("sensor.meter_phase_a_power", "3700", "{\"device_class\":\"power\",\"unit_of_measurement\":\"W\"}"));
        group.ApplyMember(S("sensor.meter_phase_b_power", "1200", "{\"device_class\":\"power\",\"unit_of_measurement\":\"W\"}"));
        group.ApplyMember(S("sensor.meter_temperature", "21.5", "{\"device_class\":\"temperature\",\"unit_of_measurement\":\"°C\"}"));
        string ui = group.UiDefinition;
        Assert.Contains("title=\"Phase A\" line1label=\"16 A\" line2label=\"3700 W\"", ui);
        Assert.Contains("title=\"Phase B\" line1label=\"--\" line2label=\"1200 W\"", ui);
        Assert.Contains("title=\"Temperature\" line1label=\"21.5°C\"", ui);
        // No energy member was given, so no Energy card appears, and the temperature becomes the
        // main status.
        Assert.DoesNotContain("label=\"Energy\"", ui);
        Assert.Equal("21.5°C", group.MainStatus);
    }

    [Fact]
    public void Port_OutOfRangeFallsBackTo8123()
    {
        using var host = new Host();
        // Port 99999 is out of range, and the connection error naming 8123 shows it was replaced
        // rather than used.
        var errors = host.Configure("$root", Action.Apply, ("_Host_", "127.0.0.2"), ("_Port_", 99999L), ("Token", "t"));
        Assert.Contains("Could not reach Home Assistant at 127.0.0.2:8123.", errors.ItemErrors["Token"]);
    }
}
