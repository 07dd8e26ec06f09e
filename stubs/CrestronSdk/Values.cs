// Stand-in for the Crestron driver SDK (not served by any registry): entity values, log levels,
// the driver's logger and managed devices, with only the members the driver calls.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        String,
        Boolean,
        EntityDictionary
    }

    /// <summary>A typed value of a property, a command parameter or a configuration item.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(string value) : this(DriverEntityValueType.String, value) { }
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }

        internal DriverEntityValue(DriverEntityValueType type, object value)
        {
            Type = type;
            Value = value;
        }

        public DriverEntityValueType Type { get; }
        /// <summary>A string, a bool, or for EntityDictionary an IDictionary of key to entry.</summary>
        public object Value { get; }

        /// <summary>Null, a bool or a string is passed as it is; an IDictionary becomes entries.</summary>
        internal static DriverEntityValue? From(object value)
        {
            if (value == null || value is DriverEntityValue) return (DriverEntityValue?)value;
            if (value is bool) return new DriverEntityValue((bool)value);
            return value is IDictionary ? new DriverEntityValue(DriverEntityValueType.EntityDictionary, value)
                : new DriverEntityValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            var entries = Value as IDictionary;
            if (entries != null)
                return "{" + string.Join(", ", entries.Keys.Cast<object>().Select(k => k + ": " + entries[k])) + "}";
            return Value is bool ? ((bool)Value ? "true" : "false") : (string)Value;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Off,
        Error,
        Info
    }

    /// <summary>Writes each entry, with its level and source, to the writer the host gives.</summary>
    public class DriverControllerLogger
    {
        private readonly Action<string> _write;

        public DriverControllerLogger(Action<string> write)
        {
            _write = write;
        }

        public void Log(string source, LogEntryLevel level, string message)
        {
            if (level != LogEntryLevel.Off) _write(level + " [" + source + "] " + message);
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DeviceUxCategory
    {
        AvSwitcher
    }

    /// <summary>A device the driver exposes to the platform.</summary>
    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory category, string name, string manufacturer, string model, string uniqueId)
        {
            Category = category;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            UniqueId = uniqueId;
        }

        public DeviceUxCategory Category { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        public string UniqueId { get; }

        public override string ToString()
        {
            return Name + " (" + Category + ", " + Manufacturer + " " + Model + ", " + UniqueId + ")";
        }
    }
}
