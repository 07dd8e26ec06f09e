// The host's part of loading the driver, as Crestron Home would do it: it creates the driver with
// its creation args and resources, prints every property change of the driver and its output
// children, and reads one call per line from standard input:
//   apply Name=Value; Name=Value...        apply configuration values, print the driver's errors
//   deconfigure
//   do <entity> <command> [Name=Value; ...] run a command on $root or an output child (output_1...)
//   get <entity> <property>                 read a property's current value
// Usage: DriverHost [driverId] [driverDataFolder]
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.WyreStorm.CrestronDriver;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

var logger = new DriverControllerLogger(Console.WriteLine);
var creation = new DriverControllerCreationArgs(args.Length > 0 ? args[0] : "wyrestorm1",
    args.Length > 1 ? args[1] : AppContext.BaseDirectory, logger);
using var driver = new WyreStormPlatformDriver(creation, new DriverImplementationResources(logger));
driver.PropertyChanged += (key, id, value) => Console.WriteLine(key + " " + id + " = " + value);
driver.DefinitionChanged += key => Console.WriteLine(key + " definitions changed");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "apply":
            case "deconfigure":
                var errors = driver.ConfigurationController.ApplyConfiguration(words[0] == "apply" ? Action.Apply : Action.Deconfigure,
                    "main", Values(line.Trim().Substring(words[0].Length)));
                Console.WriteLine(errors == null ? "configuration taken"
                    : "errors: " + errors.Message + " " + string.Join(", ", errors.ItemErrors.Select(e => e.Key + ": " + e.Value)));
                break;
            case "do":
                string[] call = words[2].Split(' ', 2);
                Entity(words[1]).ExecuteCommand(call[0], Values(call.Length > 1 ? call[1] : string.Empty));
                break;
            case "get":
                Console.WriteLine(words[1] + " " + words[2] + " == " + Entity(words[1]).GetPropertyValue(words[2]));
                break;
            case null:
                break;
            default:
                Console.WriteLine("unknown call: " + line);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
return;

ReflectedAttributeDriverEntity Entity(string key)
{
    return key == driver.ControllerId ? driver : driver.SubControllers[key].Entity;
}

// "Name=Value; Name=Value" as string values.
static IDictionary<string, DriverEntityValue?> Values(string text)
{
    return text.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
        .ToDictionary(p => p[0].Trim(), p => (DriverEntityValue?)new DriverEntityValue(p[1].Trim()));
}
