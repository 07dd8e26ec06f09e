using System;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace EvvoNia.WyreStorm.CrestronDriver
{
    /// <summary>
    /// Reads a configuration value as text, or as a number with a fallback.
    /// </summary>
    internal static class ConfigValues
    {
        public static string ReadString(DriverEntityValue value)
        {
            return value.Value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }

        // Text that is not a whole number gives the fallback.
        public static int ReadInt(DriverEntityValue value, int fallback)
        {
            int number;
            return int.TryParse(ReadString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : fallback;
        }
    }
}
