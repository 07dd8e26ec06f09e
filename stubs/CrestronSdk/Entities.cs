// Stand-in for the Crestron driver SDK (not served by any registry): driver entities whose
// properties and commands the host finds by id, their attributes, and the extension commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A property added by id; its value is read from the entity it was added for.</summary>
    public abstract class PropertyInstance
    {
        public abstract DriverEntityValue? GetValue(object instance, object[] index);
    }

    /// <summary>A command added by id, run on the entity it was added for.</summary>
    public abstract class CommandExecutor
    {
        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue?> parameters);
    }

    /// <summary>Holds the entity's definitions still while they are rebuilt.</summary>
    public sealed class DefinitionLock
    {
        internal readonly object Sync = new object();

        public IDisposable Enter()
        {
            Monitor.Enter(Sync);
            return new Release(Sync);
        }

        private sealed class Release : IDisposable
        {
            private readonly object _sync;
            public Release(object sync) { _sync = sync; }
            public void Dispose() { Monitor.Exit(_sync); }
        }
    }

    /// <summary>
    /// An entity whose [EntityProperty] properties and [EntityCommand] methods, and those added by
    /// AddProperty and AddCommand, are found by id. Property changes, its children's included, reach
    /// whoever watches PropertyChanged, with the key of the entity that changed.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, KeyValuePair<object, PropertyInstance>> _properties = new Dictionary<string, KeyValuePair<object, PropertyInstance>>();
        private readonly Dictionary<string, KeyValuePair<object, CommandExecutor>> _commands = new Dictionary<string, KeyValuePair<object, CommandExecutor>>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers = new Dictionary<string, ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null) AddProperty(this, attribute.Id, new ReflectedProperty(property));
            }
            foreach (MethodInfo method in GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null) AddCommand(this, attribute.Id, new ReflectedCommand(method));
            }
        }

        public string ControllerId { get; }
        public DefinitionLock DefinitionLock { get; } = new DefinitionLock();

        /// <summary>Entity key, property id and the new value.</summary>
        public event Action<string, string, DriverEntityValue> PropertyChanged;
        /// <summary>The key of an entity whose definitions changed.</summary>
        public event Action<string> DefinitionChanged;

        public IReadOnlyDictionary<string, ConfigurableDriverEntity> SubControllers
        {
            get { lock (DefinitionLock.Sync) return new Dictionary<string, ConfigurableDriverEntity>(_subControllers); }
        }

        /// <summary>Throws KeyNotFoundException for an unknown id.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            KeyValuePair<object, PropertyInstance> property;
            lock (DefinitionLock.Sync) property = _properties[id];
            return property.Value.GetValue(property.Key, null);
        }

        /// <summary>Throws KeyNotFoundException for an unknown id.</summary>
        public void ExecuteCommand(string id, IDictionary<string, DriverEntityValue?> parameters)
        {
            KeyValuePair<object, CommandExecutor> command;
            lock (DefinitionLock.Sync) command = _commands[id];
            command.Value.Execute(command.Key, parameters);
        }

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (DefinitionLock.Sync) _properties[id] = new KeyValuePair<object, PropertyInstance>(instance, property);
        }

        protected void AddCommand(object instance, string id, CommandExecutor command)
        {
            lock (DefinitionLock.Sync) _commands[id] = new KeyValuePair<object, CommandExecutor>(instance, command);
        }

        protected void RemoveCommand(string id)
        {
            lock (DefinitionLock.Sync) _commands.Remove(id);
        }

        /// <summary>Null for an unknown id.</summary>
        protected CommandExecutor GetCommand(string id)
        {
            KeyValuePair<object, CommandExecutor> command;
            lock (DefinitionLock.Sync) return _commands.TryGetValue(id, out command) ? command.Value : null;
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(ControllerId, id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(ControllerId);
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new DriverEntityValue(DriverEntityValueType.EntityDictionary, new Dictionary<string, T>(entries));
        }

        /// <summary>
        /// Children are kept under their keys and their changes passed on to this entity's watchers;
        /// a null list stands for an empty one.
        /// </summary>
        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            lock (DefinitionLock.Sync)
            {
                foreach (string key in removed ?? Enumerable.Empty<string>())
                {
                    ConfigurableDriverEntity child;
                    if (!_subControllers.TryGetValue(key, out child)) continue;
                    child.Entity.PropertyChanged -= PassOn;
                    child.Entity.DefinitionChanged -= PassOn;
                    _subControllers.Remove(key);
                }
                foreach (ConfigurableDriverEntity child in added ?? Enumerable.Empty<ConfigurableDriverEntity>())
                {
                    child.Entity.PropertyChanged += PassOn;
                    child.Entity.DefinitionChanged += PassOn;
                    _subControllers[child.Key] = child;
                }
            }
        }

        private void PassOn(string key, string id, DriverEntityValue value) { PropertyChanged?.Invoke(key, id, value); }
        private void PassOn(string key) { DefinitionChanged?.Invoke(key); }

        public virtual void Dispose()
        {
            UpdateSubControllers(null, SubControllers.Keys.ToList());
        }

        private sealed class ReflectedProperty : PropertyInstance
        {
            private readonly PropertyInfo _property;
            public ReflectedProperty(PropertyInfo property) { _property = property; }

            public override DriverEntityValue? GetValue(object instance, object[] index)
            {
                return DriverEntityValue.From(_property.GetValue(instance, index));
            }
        }

        /// <summary>Each parameter is taken by its [EntityParameter] id and converted to its type.</summary>
        private sealed class ReflectedCommand : CommandExecutor
        {
            private readonly MethodInfo _method;
            public ReflectedCommand(MethodInfo method) { _method = method; }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue?> parameters)
            {
                object[] arguments = _method.GetParameters().Select(p =>
                {
                    string id = p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name;
                    DriverEntityValue? value;
                    if (parameters == null || !parameters.TryGetValue(id, out value) || value == null)
                        throw new ArgumentException("Missing parameter '" + id + "'");
                    return Convert.ChangeType(value.Value.Value, p.ParameterType, CultureInfo.InvariantCulture);
                }).ToArray();
                try { _method.Invoke(instance, arguments); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
        }
    }

    /// <summary>The UI definition loaded from UiDefinition.json in a driver data folder.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        public const string FileName = "UiDefinition.json";
        private readonly string _json;

        private UiDefinitionProperty(string json) { _json = json; }

        /// <summary>Null, logged at the given level, when the folder has no UI definition.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverControllerLogger logger, LogEntryLevel level)
        {
            string path = Path.Combine(directory, FileName);
            if (File.Exists(path)) return new UiDefinitionProperty(File.ReadAllText(path));
            logger?.Log("UiDefinition", level, "No " + FileName + " in '" + directory + "'");
            return null;
        }

        public override DriverEntityValue? GetValue(object instance, object[] index)
        {
            return new DriverEntityValue(_json);
        }
    }

    /// <summary>What both extension commands share: finding the command they run by name.</summary>
    public abstract class ExtensionCommandExecutor : CommandExecutor
    {
        private readonly Func<string, CommandExecutor> _getCommand;
        private readonly DriverControllerLogger _logger;

        protected ExtensionCommandExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        /// <summary>An unknown or empty name is logged under the extension command's id.</summary>
        protected void Run(string extension, string name, object instance, IDictionary<string, DriverEntityValue?> parameters)
        {
            CommandExecutor command = string.IsNullOrEmpty(name) ? null : _getCommand(name);
            if (command == null)
                _logger?.Log(extension, LogEntryLevel.Error, "Unknown command '" + name + "'");
            else
                command.Execute(instance, parameters);
        }
    }

    /// <summary>extension:doCommand runs the command named by its "command" parameter with the other parameters.</summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
            : base(getCommand, logger) { }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue?> parameters)
        {
            DriverEntityValue? name;
            parameters.TryGetValue("command", out name);
            Run("extension:doCommand", name?.ToString(), instance,
                parameters.Where(p => p.Key != "command").ToDictionary(p => p.Key, p => p.Value));
        }
    }

    /// <summary>
    /// extension:setPropertyValue sets the property named by its "property" parameter to its "value"
    /// parameter through the command set+Property, so isAwake is set by setIsAwake.
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
            : base(getCommand, logger) { }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue?> parameters)
        {
            DriverEntityValue? property, value;
            parameters.TryGetValue("property", out property);
            parameters.TryGetValue("value", out value);
            string name = property == null ? string.Empty : property.Value.ToString();
            Run("extension:setPropertyValue", name.Length == 0 ? null : "set" + char.ToUpperInvariant(name[0]) + name.Substring(1),
                instance, new Dictionary<string, DriverEntityValue?> { { "value", value } });
        }
    }
}
