using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.WyreStorm.CrestronDriver
{
    /// <summary>
    /// Definitions rebuilt when the model, names or language change: a selector property and a
    /// command with one choice parameter, each over a list of key and label.
    /// </summary>
    internal static class DynamicDefinitions
    {
        // The value comes from the getter; the options are the given list.
        public static PropertyInstance Selector(string name, IEnumerable<KeyValuePair<string, string>> options,
            Func<object, string> getter)
        {
            return new SelectorProperty(name, options.ToList(), getter);
        }

        // The single parameter takes the given name, and the chosen key goes to the handler.
        public static CommandExecutor ChoiceCommand(string id, string friendlyName, string parameter,
            IEnumerable<KeyValuePair<string, string>> options, Action<string> handler)
        {
            return new ChoiceCommandExecutor(id, friendlyName, parameter, options.ToList(), handler);
        }

        private sealed class SelectorProperty : PropertyInstance
        {
            private readonly Func<object, string> _getter;

            public SelectorProperty(string name, IList<KeyValuePair<string, string>> options, Func<object, string> getter)
            {
                Name = name;
                Options = options;
                _getter = getter;
            }

            public string Name { get; }
            public IList<KeyValuePair<string, string>> Options { get; }

            public override DriverEntityValue? GetValue(object instance, object[] index)
            {
                string value = _getter(instance);
                return value == null ? (DriverEntityValue?)null : new DriverEntityValue(value);
            }
        }

        private sealed class ChoiceCommandExecutor : CommandExecutor
        {
            private readonly Action<string> _handler;

            public ChoiceCommandExecutor(string id, string friendlyName, string parameter,
                IList<KeyValuePair<string, string>> options, Action<string> handler)
            {
                Id = id;
                FriendlyName = friendlyName;
                Parameter = parameter;
                Options = options;
                _handler = handler;
            }

            public string Id { get; }
            public string FriendlyName { get; }
            public string Parameter { get; }
            public IList<KeyValuePair<string, string>> Options { get; }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue?> parameters)
            {
                DriverEntityValue? value;
                parameters.TryGetValue(Parameter, out value);
                _handler(value.HasValue ? ConfigValues.ReadString(value.Value) : null);
            }
        }
    }
}
