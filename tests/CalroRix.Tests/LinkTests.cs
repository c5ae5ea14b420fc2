/*
 * Checks the driver's link code on its own. MiniJson text is turned into state records through
 * HaClient.FromObject, and the event stream must recover after the connection is dropped. The
 * stream test relies on a change made while disconnected being picked up once the driver
 * subscribes again.
 */
using Xunit;

namespace CalroRix.Tests;

/// <summary>MiniJson and HaEventStream: the driver's own link code.</summary>
[Collection("cache")]
public sealed class LinkTests : WithHa
{
    [Fact]
    public void MiniJson_ReadsAStateList_AndRefusesMalformedText()
    {
        const string json = @" [ {""entity_id"":""light.den"",""state"":""on"",""attributes"":{""friendly_name"":""Den \""Main\"" \u00b0\n"",
            ""brightness"":128,""supported_color_modes"":[""onoff"",""brightness""],""nested"":{""a"":[1.5e2,-3,true,null]}}},
            {""entity_id"":""light.hall"",""state"":""off"",""attributes"":{""brightness"":null,""supported_color_modes"":[""onoff""]}},
            {""state"":""no id""} ]";
        var states = MiniJson.AsArray(MiniJson.Parse(json)).Select(HaClient.FromObject).ToList();
        // An entry without entity_id yields null rather than a record.
        Assert.Null(states[2]);
        Assert.Equal("light.den", states[0].EntityId);
        Assert.Equal("Den \"Main\" °\n", states[0].Name);
        Assert.Equal(128, states[0].Brightness);
        Assert.True(states[0].Dimmable);
        // All numbers come back as doubles, so 1.5e2 reads as 150.0 and -3 as -3.0.
        Assert.Equal(new object[] { 150.0, -3.0, true, null }, MiniJson.GetArray(MiniJson.Get(states[0].Attributes, "nested"), "a"));
        // With no friendly_name, the name falls back to the entity id.
        Assert.Equal("light.hall", states[1].Name);
        // A null brightness reads as 0, and only the light that lists the brightness colour mode
        // counts as dimmable.
        Assert.Equal(0, states[1].Brightness);
        Assert.False(states[1].Dimmable);

        // The cases are an empty string, an unclosed array, a missing colon, an unclosed string, a
        // cut-off literal, trailing text and an unknown escape, and each must throw
        // FormatException.
        foreach (string bad in new[] { "", "[1,", "{\"a\" 1}", "\"abc", "tru", "[1] x", "{\"a\":\"\\q\"}" })
            Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
    }

    [Fact]
    public void Stream_ReconnectsAfterTheServerDropsIt_AndUpdatesResume()
    {
        using var host = Host.Linked(Ha);
        Ha.DropStreams();
        Ha.Set("binary_sensor.front_door", "on", null);     // missed while the stream is down
        // Waiting for one subscriber confirms that the driver has reconnected before its status is
        // checked.
        Wait.Until(() => Ha.Subscribers == 1);
        // The door change made while disconnected shows up, so reconnecting also picks up current
        // state, not just later events.
        Wait.Until(() => host.Prop("ha_binary_sensor_front_door", "mainStatus") == "Yes");
        Ha.Set("binary_sensor.front_door", "off", null);
        Wait.Until(() => host.Prop("ha_binary_sensor_front_door", "mainStatus") == "No");
    }
}
