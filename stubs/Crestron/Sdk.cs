// =========================================================================
//  A stand-in for the Crestron Home processor's device-driver SDK, which no
//  registry serves. It holds only what the driver calls and what the host's
//  part (the example, the tests) needs to drive it, written from the
//  driver's calls: entities are read by reflection, commands run, events and
//  property changes reach the host, and settings reach the driver.
// =========================================================================
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { Dictionary }

    /// <summary>A property or parameter value: bool, long, string, range or dictionary.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(bool value) { Value = value; }
        public DriverEntityValue(long value) { Value = value; }
        public DriverEntityValue(string value) { Value = value; }
        private DriverEntityValue(object value) { Value = value; }

        /// <summary>Any other value: a range or a dictionary.</summary>
        internal static DriverEntityValue Wrap(object value) { return new DriverEntityValue(value); }

        public object Value { get; }

        public T GetValue<T>()
        {
            if (Value is T t) return t;
            return (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            if (Value is bool b) return b ? "true" : "false";
            if (Value is IDictionary d) return d.Count + " entries";
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double? min, double? max, double? step) { Min = min; Max = max; Step = step; }
        public double? Min { get; }
        public double? Max { get; }
        public double? Step { get; }
        public override string ToString() { return Min + ".." + Max + " step " + Step; }
    }

    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class DriverEntityParameterDefinition { }

    public sealed class DriverEntityPropertyDefinition { }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityValueType? resultType, string resultTypeRef, DriverEntityLocalizedString title) { }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool userVisible, bool requiresConfirmation) { }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties,
            DriverEntityLocalizedString title) { }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool userVisible, IList<string> tags) { }
    }

    public enum DriverEntityCommandResult { Completed, Failure }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What a controller holds for each id: the entity and its settings.</summary>
    public interface IDriverEntity
    {
        string ControllerId { get; }
        ReflectedAttributeDriverEntity Entity { get; }
        SDK.DataDrivenConfigurationController ConfigurationController { get; }
    }

    public static class Definitions
    {
        public enum DeviceUxCategory { Outlet, Light, Fan, Appliance, Sensor }

        public sealed class PlatformManagedDevice
        {
            public PlatformManagedDevice(DeviceUxCategory category, string name, string manufacturer, string model, string serialNumber)
            {
                Category = category; Name = name; Manufacturer = manufacturer; Model = model; SerialNumber = serialNumber;
            }
            public DeviceUxCategory Category { get; }
            public string Name { get; }
            public string Manufacturer { get; }
            public string Model { get; }
            public string SerialNumber { get; }
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string RangeProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string RangeProperty { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class EntityTypeLookup { }

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterNames)
        {
            Id = id;
        }

        public string Id { get; }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);
    }

    public sealed class DelegateCommandInstance : CommandInstance
    {
        private readonly Action<string, object, IDictionary<string, DriverEntityValue>, EntityTypeLookup, Action<DriverEntityCommandResult>> _run;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            Action<string, object, IDictionary<string, DriverEntityValue>, EntityTypeLookup, Action<DriverEntityCommandResult>> run, string[] parameterNames)
            : base(id, definition, metadata, parameterNames) { _run = run; }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            _run(Id, instance, args, typeLookup, resultCallback);
        }
    }

    /// <summary>Runs a [EntityCommand] method, its parameters taken by name from the arguments.</summary>
    internal sealed class ReflectedCommand : CommandInstance
    {
        private readonly MethodInfo _method;

        public ReflectedCommand(string id, MethodInfo method) : base(id, null, null, method.GetParameters().Select(p => p.Name).ToArray())
        {
            _method = method;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityCommandResult result = DriverEntityCommandResult.Completed;
            try
            {
                object[] values = _method.GetParameters().Select(p =>
                {
                    DriverEntityValue v;
                    if (args == null || !args.TryGetValue(p.Name, out v)) throw new ArgumentException("missing parameter " + p.Name);
                    return Convert.ChangeType(v.Value, p.ParameterType, CultureInfo.InvariantCulture);
                }).ToArray();
                _method.Invoke(instance, values);
            }
            catch (Exception) { result = DriverEntityCommandResult.Failure; }
            resultCallback?.Invoke(result);
        }
    }

    /// <summary>Runs the UI command that its "command" parameter names, e.g. "toggle".</summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly Logger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, Logger logger)
            : base("extension:doCommand", null, null, new[] { "command" })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue name;
            CommandInstance command = args != null && args.TryGetValue("command", out name) ? _getCommand(name.GetValue<string>()) : null;
            if (command == null)
            {
                _logger?.Write("extension:doCommand: no such command");
                resultCallback?.Invoke(DriverEntityCommandResult.Failure);
                return;
            }
            command.Execute(instance, new Dictionary<string, DriverEntityValue>(), typeLookup, resultCallback);
        }
    }

    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata) { Id = id; }

        public string Id { get; }
        internal ReflectedAttributeDriverEntity Owner;

        public void RaiseEvent(IDictionary<string, DriverEntityValue> args)
        {
            ReflectedAttributeDriverEntity owner = Owner;
            owner?.Host?.OnEvent(owner.ControllerId, Id);
        }
    }

    public abstract class BaseDriverEntity : IDisposable
    {
        protected BaseDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        public virtual void Dispose() { }
    }

    /// <summary>
    /// An entity whose [EntityProperty] properties and [EntityCommand] methods are found by
    /// reflection, with the commands and events the driver adds beside them.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : BaseDriverEntity
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, PropertyInfo> _properties = new Dictionary<string, PropertyInfo>();
        private readonly Dictionary<string, CommandInstance> _commands = new Dictionary<string, CommandInstance>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

        // The controller this entity is attached to; nothing reaches the host before that.
        internal volatile DriverController Host;

        protected ReflectedAttributeDriverEntity(string controllerId) : base(controllerId)
        {
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                EntityPropertyAttribute a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) _properties[a.Id] = p;
            }
            foreach (MethodInfo m in GetType().GetMethods())
            {
                EntityCommandAttribute a = m.GetCustomAttribute<EntityCommandAttribute>();
                if (a != null) _commands[a.Id] = new ReflectedCommand(a.Id, m);
            }
        }

        // ---- the host's side ----

        public IList<string> PropertyIds { get { return _properties.Keys.ToList(); } }

        public IList<string> CommandIds { get { lock (_lock) return _commands.Keys.ToList(); } }

        public IList<string> EventIds { get { lock (_lock) return _events.Keys.ToList(); } }

        public DriverEntityValue GetProperty(string id)
        {
            object v = _properties[id].GetValue(this);
            if (v is int i) return new DriverEntityValue((long)i);
            return DriverEntityValue.Wrap(v);
        }

        public void ExecuteCommand(string id, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            CommandInstance command = GetCommand(id);
            if (command == null) { resultCallback?.Invoke(DriverEntityCommandResult.Failure); return; }
            command.Execute(this, args ?? new Dictionary<string, DriverEntityValue>(), new EntityTypeLookup(), resultCallback);
        }

        // ---- the driver's side ----

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            Host?.OnPropertyChanged(ControllerId, id, value);
        }

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_lock) _commands[id] = command;
        }

        protected void AddEvent(object instance, string id, ManuallyRaisedEventInstance instanceEvent)
        {
            instanceEvent.Owner = this;
            lock (_lock) _events[id] = instanceEvent;
        }

        protected void RaiseDefinitionChangedEvent()
        {
            Host?.OnDefinitionChanged(ControllerId);
        }

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            Host?.Update(added, removed);
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return DriverEntityValue.Wrap(new Dictionary<string, T>(entries));
        }

        protected CommandInstance GetCommand(string id)
        {
            CommandInstance command;
            lock (_lock) return _commands.TryGetValue(id ?? "", out command) ? command : null;
        }
    }

    public sealed class ConfigurableDriverEntity : IDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public sealed class Logger
    {
        private readonly Action<string> _write;
        public Logger(Action<string> write) { _write = write; }
        public void Write(string text) { _write?.Invoke(text); }
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string deviceModel, Logger logger) { DeviceModel = deviceModel; Logger = logger; }
        public string DeviceModel { get; }
        public Logger Logger { get; }
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>The driver assembly's resources: its root settings definition.</summary>
    public sealed class DriverImplementationResources
    {
        public const string SettingsResource = "Settings.xml";
        private readonly Assembly _assembly;

        private DriverImplementationResources(Assembly assembly) { _assembly = assembly; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint)
        {
            return new DriverImplementationResources(entryPoint.Assembly);
        }

        internal ConfigurationStepsDefinition ReadSettings()
        {
            using (Stream s = _assembly.GetManifestResourceStream(SettingsResource))
            {
                if (s == null) throw new InvalidOperationException("the driver ships no " + SettingsResource);
                return (ConfigurationStepsDefinition)new XmlSerializer(typeof(ConfigurationStepsDefinition)).Deserialize(s);
            }
        }
    }

    /// <summary>
    /// What the host holds of a driver: the root entity and the sub-controllers by id. Whatever
    /// an attached entity tells the host arrives through its events.
    /// </summary>
    public abstract class DriverController : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, IDriverEntity> _entities = new Dictionary<string, IDriverEntity>();
        private readonly IDriverEntity _root;

        protected DriverController(IDriverEntity root)
        {
            _root = root;
            Attach(root);
        }

        public event Action<string> Added;
        public event Action<string> Removed;
        public event Action<string> DefinitionChanged;
        public event Action<string, string, DriverEntityValue> PropertyChanged;
        public event Action<string, string> EventRaised;

        public IDriverEntity Root { get { return _root; } }

        public IList<string> Ids { get { lock (_lock) return _entities.Keys.ToList(); } }

        public IDriverEntity Get(string id)
        {
            IDriverEntity e;
            lock (_lock) return _entities.TryGetValue(id, out e) ? e : null;
        }

        private void Attach(IDriverEntity e)
        {
            lock (_lock) _entities[e.ControllerId] = e;
            e.Entity.Host = this;
        }

        internal void Update(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            foreach (ConfigurableDriverEntity e in added ?? Enumerable.Empty<ConfigurableDriverEntity>())
            {
                Attach(e);
                Added?.Invoke(e.ControllerId);
            }
            foreach (string id in removed ?? Enumerable.Empty<string>())
            {
                IDriverEntity e;
                lock (_lock) { if (!_entities.TryGetValue(id, out e)) continue; _entities.Remove(id); }
                e.Entity.Host = null;
                Removed?.Invoke(id);
            }
        }

        internal void OnPropertyChanged(string id, string property, DriverEntityValue value) { PropertyChanged?.Invoke(id, property, value); }
        internal void OnEvent(string id, string eventId) { EventRaised?.Invoke(id, eventId); }
        internal void OnDefinitionChanged(string id) { DefinitionChanged?.Invoke(id); }

        public void Dispose()
        {
            _root.Entity.Dispose();
        }
    }

    public sealed class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(IDriverEntity root, DriverControllerCreationArgs args, object transport) : base(root) { }
    }

    // ---- settings ----

    public sealed class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Persistent { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string UsageContext { get; set; }
        public string ValueType { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
    }

    public sealed class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public List<string> Items { get; set; }
        public string NextStep { get; set; }
    }

    public sealed class ConfigurationStepsDefinition
    {
        public List<ConfigurationItemDefinition> Items { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public string FirstStep { get; set; }
    }

    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message) { ItemErrors = itemErrors; Message = message; }
        public IDictionary<string, string> ItemErrors { get; }
        public string Message { get; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition definition,
            object transport, object store, object localizer, Logger logger)
        {
            DeviceModel = deviceModel; ControllerId = controllerId; Definition = definition; Logger = logger;
        }

        public string DeviceModel { get; }
        public string ControllerId { get; }
        public ConfigurationStepsDefinition Definition { get; }
        public Logger Logger { get; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(args.DeviceModel, controllerId, resources.ReadSettings(), null, null, null, args.Logger);
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Load, Apply, Clear, Initialize, RefreshItems, Finish }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Definition = args.Definition; }

        public ConfigurationStepsDefinition Definition { get; }

        /// <summary>The host applies values of one step with an action; null means no errors.</summary>
        public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate void SetTransportImplementationFunc(object transport);

        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            SetTransportImplementationFunc setTransport, Action disposed) : base(args) { _apply = apply; }

        public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
