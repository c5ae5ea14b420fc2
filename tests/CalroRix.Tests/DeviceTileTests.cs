using Xunit;

namespace CalroRix.Tests;

/// <summary>HaDeviceTile: fans with their companions, binary sensors, unavailable sensors.</summary>
[Collection("cache")]
public sealed class DeviceTileTests : WithHa
{
    [Fact]
    public void Fan_TogglesInHomeAssistant_AndShowsItsCompanion()
    {
        using var host = Host.Linked(Ha);
        Assert.Null(host.Driver.Get("ha_sensor_bed_humidity"));
        Assert.Contains("title=\"Bedroom Humidity\" line1label=\"45%\"", host.Prop("ha_fan_bed", "extension:uiDefinition"));

        host.Do("ha_fan_bed", "toggle");
        Wait.Until(() => Ha.Get("fan.bed")["state"].GetValue<string>() == "on");
        Wait.Until(() => host.Prop("ha_fan_bed", "mainIcon") == "icPowerOn");
        Assert.StartsWith("On", host.Prop("ha_fan_bed", "mainStatus"));

        host.Configure("ha_fan_bed", Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction.Initialize, ("TileIcon", "icFan"));
        Assert.Equal("icFan", host.Prop("ha_fan_bed", "mainIcon"));
        Ha.Set("sensor.bed_humidity", "52", null);
        Wait.Until(() => host.Prop("ha_fan_bed", "extension:uiDefinition").Contains("line1label=\"52%\""));
    }

    [Fact]
    public void BinarySensor_ChangesStatusAndRaisesItsEvent_UnavailableGoesOffline()
    {
        using var host = Host.Linked(Ha);
        Assert.Equal("No", host.Prop("ha_binary_sensor_hall_motion", "mainStatus"));
        Assert.Equal("icGenericDevice", host.Prop("ha_binary_sensor_hall_motion", "mainIcon"));
        Ha.Set("binary_sensor.hall_motion", "on", null);
        Wait.Until(() => host.Said.Contains("event ha_binary_sensor_hall_motion evt:binary_sensor_hall_motion_on"));
        Assert.Equal("Yes", host.Prop("ha_binary_sensor_hall_motion", "mainStatus"));

        Assert.Equal("false", host.Prop("ha_sensor_attic_temperature", "onlineIndicator:isOnline"));
        Assert.Equal("true", host.Prop("ha_sensor_outdoor_temperature", "onlineIndicator:isOnline"));
        Ha.Set("sensor.outdoor_temperature", "unavailable", null);
        Wait.Until(() => host.Prop("ha_sensor_outdoor_temperature", "readyIndicator:isReady") == "false");
        Assert.Equal("21.5°C", host.Prop("ha_sensor_outdoor_temperature", "mainStatus"));
    }
}
