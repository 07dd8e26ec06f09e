using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.WyreStorm.Core;

namespace EvvoNia.WyreStorm.CrestronDriver
{
    /// <summary>
    /// One label property per id of <see cref="Strings.LabelIds" />, read in the current language.
    /// </summary>
    internal static class LabelProperties
    {
        // The getter is read on each access, so the text follows the current language.
        public static void Register(Action<string, PropertyInstance> add, Func<Strings> strings)
        {
            foreach (string id in Strings.LabelIds)
                add(id, new LabelProperty(id, strings));
        }

        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (string id in Strings.LabelIds)
                notify(id, new DriverEntityValue(strings.Label(id)));
        }

        private sealed class LabelProperty : PropertyInstance
        {
            private readonly string _id;
            private readonly Func<Strings> _strings;

            public LabelProperty(string id, Func<Strings> strings)
            {
                _id = id;
                _strings = strings;
            }

            public override DriverEntityValue? GetValue(object instance, object[] index)
            {
                return new DriverEntityValue(_strings().Label(_id));
            }
        }
    }
}
