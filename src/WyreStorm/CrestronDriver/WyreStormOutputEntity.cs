/*
 * Exposes one matrix output as a driver entity, mirroring the route the controller reports and
 * forwarding route and CEC power requests through the platform driver. The constructor loads the
 * "output" UI definition, registers the extension commands and label properties, builds the Source
 * selector and pulls the initial state while notifications are suppressed. Start lifts suppression
 * and re-announces the UI definition and current state. ApplyState and Resync read the route from
 * the controller. The Set and Notify helpers drop unchanged values and stay silent until Start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.WyreStorm.Core;

namespace EvvoNia.WyreStorm.CrestronDriver
{
    /// <summary>One hardware output: a tile with its own Source selector. The matrix is the single model;
    /// the selector commands a route and the UI rides the confirmation.</summary>
    internal sealed class WyreStormOutputEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Shared owner of the controller, strings and names; every command leaves through its
        /// Send.
        /// </summary>
        private readonly WyreStormPlatformDriver _platform;
        private readonly UiDefinitionProperty _uiDefinition;
        /// <summary>
        /// True from construction until Start: Set and Notify store values without events,
        /// ReloadSources raises no definition change and UpdateTile never shows Offline.
        /// </summary>
        private bool _suppress = true;
        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel = string.Empty;
        private string _tileStatus = string.Empty;
        private string _source = string.Empty;
        /// <summary>
        /// Null until the first ReloadSources; that null is how the first build is told apart from
        /// a later change.
        /// </summary>
        private string _sourcesKey;

        public WyreStormOutputEntity(string controllerId, int output, WyreStormPlatformDriver platform,
            DriverImplementationResources resources, string driverDataDirectoryPath) : base(controllerId)
        {
            Output = output;
            _platform = platform;

            string uiDefinitionPath = Path.Combine(driverDataDirectoryPath, "output");
            // A missing definition directory fails construction instead of yielding an entity with
            // no UI.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(uiDefinitionPath, resources.InitLogger, LogEntryLevel.Off)
                ?? throw new InvalidOperationException($"UiDefinition not found at '{uiDefinitionPath}'.");

            AddProperty(this, "extension:uiDefinition", _uiDefinition);
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Strings);
            // The first call finds _sourcesKey null, so it builds the selector without raising a
            // definition change.
            ReloadSources();
            _deviceLabel = _platform.OutputName(output);
            ApplyState();
        }

        public int Output { get; }
        private MatrixController Controller => _platform.Controller;
        private Strings Strings => _platform.Strings;

        // ---- Entity properties ----

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline { get => _isOnline; private set => Set("onlineIndicator:isOnline", value, ref _isOnline); }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady { get => _isReady; private set => Set("readyIndicator:isReady", value, ref _isReady); }

        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel { get => _deviceLabel; private set => Set("deviceLabel", value, ref _deviceLabel); }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus { get => _tileStatus; private set => Set("tileStatus", value, ref _tileStatus); }

        /// <summary>The input routed to this output ("" when unknown). Proxy state.</summary>
        public string Source => _source;

        // ---- Commands ----

        [EntityCommand(Id = "setSource", FriendlyName = "Set Source")]
        public void SetSource([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] string value)
        {
            SelectSource(value);
        }

        [EntityCommand(Id = "displayOn", FriendlyName = "Display On (CEC)")]
        [EntityCommandMetadata(Programmable = true)]
        public void DisplayOn() => _platform.Send(c => c.DisplayPower(Output, true));

        [EntityCommand(Id = "displayOff", FriendlyName = "Display Off (CEC)")]
        [EntityCommandMetadata(Programmable = true)]
        public void DisplayOff() => _platform.Send(c => c.DisplayPower(Output, false));

        [EntityCommand(Id = "refresh", FriendlyName = "Refresh")]
        [EntityCommandMetadata(Programmable = true)]
        public void RefreshRoute() => _platform.Send(c => c.RefreshAll());

        // ---- Routing ----

        private void SelectSource(string value)
        {
            // "3" sends SetRouteCommand(Output, 3); "abc", or a Send that returns false, repaints
            // instead. A successful send changes no local state, and _source moves only when a
            // later ApplyState reads the new route.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int input)
                || !_platform.Send(c => c.SetRouteCommand(Output, input)))
            {
                Resync(); // not issued: repaint from the matrix
            }
        }

        /// <summary>Rebuild the Source dropdown when the input names change; a definition change tells
        /// the runtime to refresh the UI.</summary>
        public void ReloadSources()
        {
            var options = _platform.SourceOptions().ToList();
            // Options {1:"Laptop", 2:"PC"} give "1=Laptop|2=PC", so the same options in another
            // order still count as a change.
            string key = string.Join("|", options.Select(o => o.Key + "=" + o.Value));
            if (key == _sourcesKey)
            {
                return;
            }

            // False on the first build, so only a later rebuild of the list can raise a definition
            // change.
            bool changed = _sourcesKey != null;
            _sourcesKey = key;
            // The source property is replaced and selectSource is removed before being re-added,
            // all under the definition lock so the runtime never sees a half-built definition.
            using (DefinitionLock.Enter())
            {
                AddProperty(this, "source", DynamicDefinitions.Selector("Source", options, e => ((WyreStormOutputEntity)e)._source));
                RemoveCommand("selectSource");
                AddCommand(this, "selectSource", DynamicDefinitions.ChoiceCommand("selectSource", "Select Source", "Source", options, SelectSource));
            }
            if (changed && !_suppress)
            {
                RaiseDefinitionChangedEvent();
            }
        }

        // ---- Lifecycle and state ----

        public void Start()
        {
            _suppress = false;
            ReadyIndicatorIsReady = true;
            OnlineIndicatorIsOnline = Controller != null && Controller.IsOnline;
            // Reads the current UI definition and re-announces it only when a value exists,
            // because notifications were suppressed while it was registered.
            var uiValue = ((PropertyInstance)_uiDefinition).GetValue(null, null);
            if (uiValue.HasValue)
            {
                NotifyPropertyChanged("extension:uiDefinition", uiValue.Value);
            }
            Refresh();
        }

        /// <summary>
        /// Suppression is not restored here, so later updates still raise notifications.
        /// </summary>
        public void Stop()
        {
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        public void SetOnline(bool online)
        {
            OnlineIndicatorIsOnline = online;
            // The tile text depends on the online flag, so it is recomputed right after that flag
            // changes.
            UpdateTile();
        }

        public void Refresh()
        {
            // Pushes the label strings even when unchanged, since anything set before Start was
            // never announced.
            LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
            DeviceLabel = _platform.OutputName(Output);
            Resync();
        }

        /// <summary>Pull our slice of the matrix: the routed source and the tile.</summary>
        public void ApplyState()
        {
            // A null controller or a negative route becomes -1 and then "", meaning unknown. A
            // route of 4 becomes "4".
            int input = Controller?.Route(Output) ?? -1;
            string sourceId = input >= 0 ? input.ToString(CultureInfo.InvariantCulture) : string.Empty;
            if (!string.Equals(_source, sourceId, StringComparison.Ordinal))
            {
                _source = sourceId;
                // Notified only on change. Resync sends again regardless.
                Notify("source", _source);
            }
            UpdateTile();
        }

        private void Resync()
        {
            ApplyState();
            // Sent even when unchanged, so a dropdown still showing the user's rejected pick snaps
            // back to the matrix value.
            Notify("source", _source); // confirm/revert the dropdown
        }

        private void UpdateTile()
        {
            // Offline appears only after Start. Before it, the tile shows the route text, whatever
            // the online flag.
            if (!_isOnline && !_suppress)
            {
                TileStatus = Strings.Offline;
                return;
            }
            int input = Controller?.Route(Output) ?? -1;
            // A negative route shows the Unknown string. Otherwise it shows the routed input's
            // name from the platform.
            TileStatus = input < 0 ? Strings.Unknown : _platform.InputName(input);
        }

        private void Set(string id, string value, ref string field)
        {
            // A null value is stored as "", and the ordinal comparison keeps a repeated value from
            // producing another event.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            if (!_suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        private void Set(string id, bool value, ref bool field)
        {
            // Same rule for flags: repeated values are ignored, and changes stay silent until
            // Start.
            if (field == value)
            {
                return;
            }
            field = value;
            if (!_suppress)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        private void Notify(string id, string value)
        {
            if (!_suppress)
            {
                // Unlike Set, no field is compared here, so every call after Start sends the
                // value.
                NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty));
            }
        }
    }
}
