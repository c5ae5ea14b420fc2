using System.Collections.Concurrent;
using CalroRix;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using HomeAssistant;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

// The driver and these tests share the processor's cache folders: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroRix.Tests;

/// <summary>Puts the two cache folders back as they were before the tests.</summary>
public sealed class CacheFixture : IDisposable
{
    public static readonly string[] Roots = { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HashSet<string> _dirs = new();

    public CacheFixture()
    {
        foreach (string root in Roots.Where(Directory.Exists))
        {
            _dirs.Add(root);
            foreach (string d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)) _dirs.Add(d);
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) _files[f] = File.ReadAllBytes(f);
        }
    }

    public void Dispose()
    {
        foreach (string root in Roots.Where(Directory.Exists))
        {
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                if (!_files.ContainsKey(f)) File.Delete(f);
            foreach (string d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Append(root).OrderByDescending(d => d.Length))
                if (!_dirs.Contains(d)) Directory.Delete(d);
        }
        foreach (var kv in _files) File.WriteAllBytes(kv.Key, kv.Value);
    }

    /// <summary>Writes a file in both folders (null removes it) until the result is disposed.</summary>
    public static IDisposable Swap(string relative, string content)
    {
        var before = Roots.Select(r => Path.Combine(r, relative)).ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
        foreach (string p in before.Keys)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            if (content == null) File.Delete(p); else File.WriteAllText(p, content);
        }
        return new Undo(() =>
        {
            foreach (var kv in before)
                if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllBytes(kv.Key, kv.Value);
        });
    }

    private sealed class Undo(System.Action undo) : IDisposable
    {
        public void Dispose() { undo(); }
    }
}

[CollectionDefinition("cache")]
public sealed class CacheCollection : ICollectionFixture<CacheFixture> { }

/// <summary>The processor's part: the driver as EntryPoint creates it, and what it tells the host.</summary>
public sealed class Host : IDisposable
{
    public const string Token = "test-token";
    public readonly DriverController Driver;
    public readonly ConcurrentQueue<string> Said = new();

    public Host()
    {
        Driver = new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs("Home Assistant", new Logger(null)));
        Driver.Added += id => Said.Enqueue("added " + id);
        Driver.Removed += id => Said.Enqueue("removed " + id);
        Driver.EventRaised += (id, ev) => Said.Enqueue("event " + id + " " + ev);
        Driver.PropertyChanged += (id, p, v) => Said.Enqueue("changed " + id + " " + p + " = " + v);
    }

    /// <summary>A host linked to the stand-in; the devices are there when it returns.</summary>
    public static Host Linked(HaServer ha, params (string, object)[] more)
    {
        var host = new Host();
        var values = new List<(string, object)> { ("_Host_", "127.0.0.1"), ("_Port_", (long)ha.Port), ("Token", Token), ("PollSeconds", 600L) };
        values.RemoveAll(v => more.Any(m => m.Item1 == v.Item1));
        values.AddRange(more);
        Assert.Null(host.Configure("$root", Action.Apply, values.ToArray()));
        Wait.Until(() => host.Driver.Ids.Count > 1 && ha.Subscribers > 0);
        return host;
    }

    public ConfigurationItemErrors Configure(string id, Action action, params (string Key, object Value)[] values)
    {
        DataDrivenConfigurationController c = Driver.Get(id).ConfigurationController;
        return c.Apply(action, c.Definition.FirstStep, values.ToDictionary(v => v.Key, v => (DriverEntityValue?)Value(v.Value)));
    }

    public string Prop(string id, string property) { return Driver.Get(id)?.Entity.GetProperty(property).ToString(); }

    public DriverEntityCommandResult Do(string id, string command, params (string Key, object Value)[] args)
    {
        DriverEntityCommandResult result = DriverEntityCommandResult.Failure;
        Driver.Get(id).Entity.ExecuteCommand(command, args.ToDictionary(a => a.Key, a => Value(a.Value)), r => result = r);
        return result;
    }

    public IDictionary<string, Definitions.PlatformManagedDevice> Devices()
    {
        return (IDictionary<string, Definitions.PlatformManagedDevice>)Driver.Root.Entity.GetProperty("platform:managedDevices").Value;
    }

    private static DriverEntityValue Value(object v)
    {
        return v switch { bool b => new DriverEntityValue(b), long n => new DriverEntityValue(n), _ => new DriverEntityValue((string)v) };
    }

    public void Dispose() { Driver.Dispose(); }
}

public static class Wait
{
    public static void Until(Func<bool> done, int seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(50);
        Assert.True(done(), "timed out");
    }
}

/// <summary>The Home Assistant stand-in, in-process on a free loopback port, with what it printed.</summary>
public abstract class WithHa : IAsyncLifetime
{
    protected HaServer Ha;
    protected readonly ConcurrentQueue<string> HaSaid = new();

    public async Task InitializeAsync()
    {
        Ha = new HaServer(Host.Token, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "states.json")), HaSaid.Enqueue);
        await Ha.StartAsync(0);
    }

    public async Task DisposeAsync() { await Ha.StopAsync(); }
}
