// Stand-in for the Crestron driver SDK (not served by any registry): what the host hands a driver
// when it creates it, and the data-driven configuration through which the host applies a step's
// values and gets the driver's errors back.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath, DriverControllerLogger logger)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        public string DriverId { get; }
        /// <summary>The folder holding the driver's data files, such as its UI definitions.</summary>
        public string DriverDataDirectoryPath { get; }
        public DriverControllerLogger Logger { get; }
    }

    public sealed class DriverImplementationResources
    {
        /// <summary>One logger serves both creation and running.</summary>
        public DriverImplementationResources(DriverControllerLogger logger)
        {
            InitLogger = logger;
            Logger = logger;
        }

        public DriverControllerLogger InitLogger { get; }
        public DriverControllerLogger Logger { get; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(controllerId);
        }
    }

    /// <summary>The host applies a configuration step's values through ApplyConfiguration.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply,
            Test,
            Deconfigure
        }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            ControllerId = args.ControllerId;
        }

        public string ControllerId { get; }

        /// <summary>Null when the values were taken; otherwise the errors by item.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <summary>The stand-in has no use for the two further callbacks of the real SDK; pass null.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Delegate unused1, Delegate unused2) : base(args)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }

    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors;
            Message = message;
        }

        /// <summary>Configuration item id to its error.</summary>
        public IDictionary<string, string> ItemErrors { get; }
        public string Message { get; }
    }

    /// <summary>A child entity handed to the host, under its key.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string key, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            Key = key;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string Key { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }
}
