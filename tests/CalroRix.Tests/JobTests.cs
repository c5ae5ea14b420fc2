using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Crestron.DeviceDrivers.EntityModel;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;
using Category = Crestron.DeviceDrivers.EntityModel.Definitions.DeviceUxCategory;

namespace CalroRix.Tests;

/// <summary>One test a job, through the driver as the processor joins it, against the stand-in.</summary>
[Collection("cache")]
public sealed class JobTests : WithHa
{
    private string State(string id) { return Ha.Get(id)["state"].GetValue<string>(); }

    [Fact]
    public void Load_GivesRootWithItsSettings_AndApplyWithoutHostStartsNothing()
    {
        using var host = new Host();
        IDriverEntity root = host.Driver.Root;
        Assert.Equal("$root", root.ControllerId);
        var items = root.ConfigurationController.Definition.Items;
        Assert.Equal(new[] { "_Host_", "_Port_", "Token", "EntityFilter", "PollSeconds" }, items.Select(i => i.Id));
        Assert.Equal("8123", items[1].DefaultValue);
        Assert.Equal("60", items[4].DefaultValue);

        Assert.Null(host.Configure("$root", Action.Apply, ("_Port_", 8123L), ("Token", "")));
        Thread.Sleep(700);
        Assert.Equal(new[] { "$root" }, host.Driver.Ids);
    }

    [Fact]
    public void Settings_ProbeReportsTokenAndReach_ApplyLinks_ClearDropsAll()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        long closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var host = new Host();
        var errors = host.Configure("$root", Action.Apply, ("_Host_", "127.0.0.1"), ("_Port_", (long)Ha.Port), ("Token", "wrong"));
        Assert.Contains("rejected this token", errors.ItemErrors["Token"]);
        errors = host.Configure("$root", Action.Apply, ("_Port_", closed), ("Token", "wrong"));
        Assert.Contains("Could not reach Home Assistant at 127.0.0.1:" + closed, errors.ItemErrors["Token"]);

        // A server whose certificate nothing vouches for is not handed the token.
        using var cert = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var tls = new TcpListener(IPAddress.Loopback, 0);
        tls.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient c = await tls.AcceptTcpClientAsync();
                using var ssl = new SslStream(c.GetStream());
                try { await ssl.AuthenticateAsServerAsync(cert); await ssl.ReadAsync(new byte[4096]); await ssl.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\n{}"u8.ToArray()); }
                catch (Exception) { }
            }
        });
        errors = host.Configure("$root", Action.Apply, ("_Port_", (long)((IPEndPoint)tls.LocalEndpoint).Port), ("Token", "wrong"));
        tls.Stop();
        Assert.Contains("Could not reach Home Assistant", errors.ItemErrors["Token"]);
        Assert.Equal(new[] { "$root" }, host.Driver.Ids);

        Assert.Null(host.Configure("$root", Action.Apply, ("_Port_", (long)Ha.Port), ("Token", Host.Token)));
        Wait.Until(() => host.Driver.Get("ha_light_den") != null);

        host.Configure("$root", Action.Clear, ("_Host_", ""));
        Assert.Equal(new[] { "$root" }, host.Driver.Ids);
        Assert.Empty(host.Devices());

        // Load starts from stored settings without a probe.
        Assert.Null(host.Configure("$root", Action.Load, ("_Host_", "127.0.0.1"), ("Token", "stored")));
        Assert.Null(host.Configure("$root", Action.Load, ("Token", Host.Token)));
        Wait.Until(() => host.Driver.Get("ha_light_den") != null);
    }

    [Fact]
    public void Discovery_KeepsMergesPairsFoldsAndRemoves()
    {
        Ha.Set("light.den_2", "on", new JsonObject { ["friendly_name"] = "Den Light" });
        Ha.Set("light.porch", "unavailable", new JsonObject { ["friendly_name"] = "Porch" });
        Ha.Set("light.porch_main", "off", new JsonObject { ["friendly_name"] = "Porch" });
        using var host = Host.Linked(Ha, ("PollSeconds", 10L));
        var devices = host.Devices();

        Assert.Equal(Category.Light, devices["ha_light_kitchen"].Category);
        Assert.Equal(Category.Outlet, devices["ha_switch_desk"].Category);
        Assert.Equal(Category.Outlet, devices["ha_input_boolean_guest_mode"].Category);
        Assert.Equal(Category.Fan, devices["ha_fan_bed"].Category);
        Assert.Equal(Category.Appliance, devices["ha_humidifier_office"].Category);
        foreach (string id in new[] { "ha_sensor_washer_state", "ha_binary_sensor_front_door", "ha_person_alex", "ha_group_tesla_wall_connector" })
            Assert.Equal(Category.Sensor, devices[id].Category);
        Assert.Equal("Tesla Wall Connector", devices["ha_group_tesla_wall_connector"].Name);

        Assert.Equal(14, devices.Count);
        Assert.False(devices.ContainsKey("ha_sensor_alex_iphone_battery_level"));            // noise
        Assert.False(devices.ContainsKey("ha_light_den_2"));                                  // the shorter id
        Assert.True(devices.ContainsKey("ha_light_porch_main") && !devices.ContainsKey("ha_light_porch")); // the available one
        Assert.False(devices.ContainsKey("ha_sensor_desk_power"));
        Assert.Equal("On · 12.3 W", host.Prop("ha_switch_desk", "mainStatus"));
        Assert.DoesNotContain(devices.Keys, k => k.StartsWith("ha_sensor_tesla") || k.StartsWith("ha_binary_sensor_tesla"));

        Ha.Delete("light.kitchen");
        Wait.Until(() => host.Driver.Get("ha_light_kitchen") == null, 15);
        Assert.Contains("removed ha_light_kitchen", host.Said);

        host.Configure("$root", Action.Apply, ("EntityFilter", "iphone, porch"));
        Wait.Until(() => host.Devices().Count == 2);
        Assert.True(host.Devices().ContainsKey("ha_sensor_alex_iphone_battery_level"));
    }

    [Fact]
    public void LiveUpdates_ReachTheirDeviceWithoutAPoll()
    {
        using var host = Host.Linked(Ha);
        Thread.Sleep(1000);    // the refresh that auth_ok runs
        int reads = Ha.StateReads;
        Ha.Set("binary_sensor.front_door", "on", null);
        Wait.Until(() => host.Prop("ha_binary_sensor_front_door", "mainStatus") == "Yes");
        Ha.Set("sensor.desk_power", "80", null);
        Wait.Until(() => host.Prop("ha_switch_desk", "mainStatus") == "On · 80 W");
        Assert.Equal(reads, Ha.StateReads);
    }

    [Fact]
    public void OnOffLight_ReachesHomeAssistant_AndFollowsIt()
    {
        using var host = Host.Linked(Ha);
        host.Do("ha_light_kitchen", "light:on");
        Wait.Until(() => State("light.kitchen") == "on");
        Assert.Equal("true", host.Prop("ha_light_kitchen", "light:isOn"));
        host.Do("ha_light_kitchen", "light:off");
        Wait.Until(() => State("light.kitchen") == "off");

        Ha.Set("light.kitchen", "on", null);
        Wait.Until(() => host.Prop("ha_light_kitchen", "light:isOn") == "true");
    }

    [Fact]
    public void DimmableLight_SetsLevelsAndFollowsBrightness()
    {
        using var host = Host.Linked(Ha);
        Assert.Equal("50", host.Prop("ha_light_den", "lightDimmer:level"));   // 128 of 255

        Ha.Set("light.den", "on", new JsonObject { ["brightness"] = 191, ["supported_color_modes"] = new JsonArray("brightness") });
        Wait.Until(() => host.Prop("ha_light_den", "lightDimmer:level") == "75");

        host.Do("ha_light_den", "lightDimmer:setLevel", ("level", 40L));
        Wait.Until(() => Ha.Get("light.den")["attributes"]["brightness"]?.GetValue<int>() == 102);
        Assert.Contains("service light.turn_on {\"entity_id\":\"light.den\",\"brightness_pct\":40}", HaSaid);

        host.Do("ha_light_den", "lightDimmer:setLevel", ("level", 0L));
        Wait.Until(() => State("light.den") == "off");
        Assert.Equal("false", host.Prop("ha_light_den", "light:isOn"));

        host.Do("ha_light_den", "lightDimmer:raise");
        Wait.Until(() => HaSaid.Contains("service light.turn_on {\"entity_id\":\"light.den\",\"brightness_pct\":50}"));
        host.Do("ha_light_den", "lightDimmer:lower");
        Wait.Until(() => HaSaid.Count(l => l.EndsWith("\"brightness_pct\":40}")) == 2);
    }

    [Fact]
    public void Outlet_TogglesRebootsRaisesEventsAndTakesSettings()
    {
        using var host = Host.Linked(Ha);
        host.Do("ha_switch_desk", "toggle");
        Wait.Until(() => State("switch.desk") == "off");
        Assert.Contains("event ha_switch_desk evt:off", host.Said);
        Wait.Until(() => host.Prop("ha_switch_desk", "lastResult") == "HA ok 200");

        host.Do("ha_switch_desk", "test:on");
        Assert.Contains("event ha_switch_desk evt:on", host.Said);

        host.Do("ha_switch_desk", "extension:doCommand", ("command", "toggle"));
        Wait.Until(() => State("switch.desk") == "on");

        host.Configure("ha_switch_desk", Action.RefreshItems, ("RebootSeconds", 1L), ("TileLabel", "Desk Lamp"));
        Assert.Contains("label=\"Desk Lamp\"", host.Prop("ha_switch_desk", "extension:uiDefinition"));
        HaSaid.Clear();
        host.Do("ha_switch_desk", "reboot");
        Wait.Until(() => State("switch.desk") == "off");
        Wait.Until(() => State("switch.desk") == "on", 5);
        Assert.Equal(new[] { "turn_off", "turn_on" }, HaSaid.Where(l => l.StartsWith("service")).Select(l => l.Split(' ')[1].Split('.')[1]));
    }

    [Fact]
    public void GroupTile_ShowsItsMembers_AndRaisesTheirEvents()
    {
        using var host = Host.Linked(Ha);
        const string id = "ha_group_tesla_wall_connector";
        Assert.Equal("Charging stopped", host.Prop(id, "mainStatus"));
        string ui = host.Prop(id, "extension:uiDefinition");
        foreach (string part in new[] { "label=\"Status\"", "label=\"Energy\"", "label=\"Phases\"", "title=\"Vehicle connected\" line1label=\"Yes\"",
                                        "title=\"Session energy\" line1label=\"12.34 kWh\"", "title=\"Phase A\" line1label=\"16 A\" line2label=\"230 V\"" })
            Assert.Contains(part, ui);

        Ha.Set("binary_sensor.tesla_wall_connector_vehicle_connected", "off", null);
        Wait.Until(() => host.Said.Contains("event " + id + " evt:binary_sensor_tesla_wall_connector_vehicle_connected_off"));
        Assert.Contains("title=\"Vehicle connected\" line1label=\"No\"", host.Prop(id, "extension:uiDefinition"));
    }

    [Fact]
    public void Dispose_StopsTheStreamAndThePolls()
    {
        var host = Host.Linked(Ha, ("PollSeconds", 10L));
        Thread.Sleep(1000);    // the refresh that auth_ok runs
        host.Dispose();
        var early = new Host();    // disposed while the worker that Load queued still probes
        early.Configure("$root", Action.Load, ("_Host_", "127.0.0.1"), ("_Port_", (long)Ha.Port), ("Token", Host.Token));
        early.Dispose();
        Wait.Until(() => Ha.Subscribers == 0);
        int reads = Ha.StateReads;
        Thread.Sleep(4000);    // past the stream's pause before it connects again
        Assert.Equal(0, Ha.Subscribers);
        Assert.Equal(reads, Ha.StateReads);
    }
}
