/*
 * Drives one matrix switcher from the Crestron device-driver SDK. It turns configuration into a
 * MatrixController connection and a licence, and keeps one output child entity for each output of
 * the selected model. Controller events flow back into status properties, the children and the
 * managed-device list. Every command passes through Send, which refuses to act before the
 * controller exists or while a licence is present but invalid. A configuration Apply or Test is
 * what first creates the controller and the licence, so commands do nothing until one has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.WyreStorm.Core;

namespace EvvoNia.WyreStorm.CrestronDriver
{
    // The matrix driver - one per physical switcher. Each of its outputs is an
    // output child, and the platform exposes the same children as managed AV
    // switcher devices.
    public sealed class WyreStormPlatformDriver : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Passed to the licence as its version in ApplyLicense; nothing else reads it.
        /// </summary>
        internal const string DriverVersion = "2026112501";

        /// <summary>
        /// Key of the single product entry in the licence configuration built by ApplyLicense.
        /// </summary>
        internal const string LicenseDriverId = "202674";

        private readonly DriverControllerCreationArgs _args;
        private readonly DriverImplementationResources _resources;
        private readonly DriverControllerLogger _logger;
        private readonly string _driverLogId;
        /// <summary>
        /// Guards _children and _disposed, which the controller's event callbacks and Dispose can
        /// reach at the same time as configuration code.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<int, WyreStormOutputEntity> _children = new Dictionary<int, WyreStormOutputEntity>();
        /// <summary>
        /// Indexed by port number from 1 to MaxPorts, so slot 0 stays unused; a null or empty entry
        /// means the default name from Strings is shown.
        /// </summary>
        private readonly string[] _inputNames = new string[WyreStormProtocol.MaxPorts + 1];
        private readonly string[] _outputNames = new string[WyreStormProtocol.MaxPorts + 1];

        /// <summary>
        /// Created once by EnsureController on the first Apply or Test and kept afterwards; null
        /// before that, which makes Send return false.
        /// </summary>
        private MatrixController _controller;
        private EvvoNiaLicense _license;

        public DataDrivenConfigurationController ConfigurationController { get; }

        /// <summary>
        /// Looked up on every access, so a language change takes effect for all text produced
        /// afterwards without caching.
        /// </summary>
        internal Strings Strings => Strings.For(_language);

        internal MatrixController Controller => _controller;

        internal MatrixModel Model => _model;

        /// <summary>
        /// When set, ApplyLicense builds the licence through this delegate instead of constructing
        /// its own, which lets tests supply a licence.
        /// </summary>
        internal Func<LicenseConfig, EvvoNiaLicense> LicenseFactory { get; set; }

        // Test hook: configures the controller before it connects.
        internal Action<MatrixController> ControllerSetup { get; set; }
        /// <summary>
        /// The task started by the last validity change in OnLicenseStatusChanged; it begins
        /// completed so awaiting it before any change returns at once.
        /// </summary>
        internal Task LicenseTask { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// With no licence object yet (before the first configuration) commands count as licensed;
        /// after that the licence's IsValid decides.
        /// </summary>
        internal bool IsLicensed => _license == null || _license.IsValid;

        internal IReadOnlyDictionary<int, WyreStormOutputEntity> Children
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while
                // ReconcileChildren adds or removes outputs.
                lock (_lock) return new Dictionary<int, WyreStormOutputEntity>(_children);
            }
        }

        // Configuration, as entered
        private bool _licenseWasValid;
        private string _host = string.Empty;
        private int _port = WyreStormProtocol.DefaultPort;
        private MatrixModel _model = WyreStormProtocol.DefaultModel;
        /// <summary>
        /// Holds the unrecognised model text typed by the user, or empty; when non-empty the
        /// outputs summary shows a warning instead of the model's outputs.
        /// </summary>
        private string _modelWarning = string.Empty;
        private string _language = "English";
        private string _licenseKey = string.Empty;

        private bool _disposed;
        private bool _suppressNotifications;
        /// <summary>
        /// Fingerprint of the preset and source choice lists last registered; null until the first
        /// registration, which is how a real change is told apart from the initial load.
        /// </summary>
        private string _presetKey;

        // Property fields
        private string _connectionStatus;
        private string _lastError;
        private string _deviceInfo;
        private string _outputsSummary;
        private string _licenseStatus;
        private string _standbyStatus;
        private string _presetStatus;
        /// <summary>
        /// Preset number shown by the preset selector as invariant text, or empty when no preset is
        /// known.
        /// </summary>
        private string _preset;
        private bool _isOnline;
        private bool _isReady;
        private bool _isAwake;

        public WyreStormPlatformDriver(DriverControllerCreationArgs args,
                                       DriverImplementationResources resources)
            : base("$root")
        {
            _args = args;
            _resources = resources;
            _logger = args.Logger;
            _driverLogId = args.DriverId;

            UiDefinitionProperty uiDefinition;
            // The UI definition is required: a missing one becomes an exception, and both cases
            // are logged and rethrown so the driver is never created without it.
            try
            {
                uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(
                    args.DriverDataDirectoryPath, resources.InitLogger,
                    LogEntryLevel.Error);
                if (uiDefinition == null)
                {
                    throw new InvalidOperationException(
                        "UiDefinition not found at '" + args.DriverDataDirectoryPath + "'.");
                }
            }
            catch (Exception ex)
            {
                LogError("UiDefinition load failed: " + ex.Message);
                throw;
            }

            // The extension commands dispatch by id through GetCommand to the commands registered
            // on this entity, including the dynamic ones added later in ReloadModelDefinitions.
            AddProperty(this, "extension:uiDefinition", uiDefinition);
            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
            LabelProperties.Register(
                (id, property) => AddProperty(this, id, property),
                () => Strings);

            // Apply, Test and Deconfigure from the platform's configuration flow all arrive in
            // ApplyConfigurationItems.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId),
                ApplyConfigurationItems, null, null);

            // Before any configuration, the default model's choice lists and summaries are
            // published so the UI has values from the start.
            _connectionStatus = Strings.NotConfigured;
            ReloadModelDefinitions();
            UpdateSummaries();
            _suppressNotifications = false;
        }

        [EntityProperty(Id = "onlineIndicator:isOnline",
            Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline
        {
            get { return _isOnline; }
            private set { SetAndNotify("onlineIndicator:isOnline", value, ref _isOnline); }
        }

        [EntityProperty(Id = "readyIndicator:isReady",
            Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady
        {
            get { return _isReady; }
            private set { SetAndNotify("readyIndicator:isReady", value, ref _isReady); }
        }

        [EntityProperty(Id = "connectionStatus", FriendlyName = "Connection Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            private set { SetAndNotify("connectionStatus", value, ref _connectionStatus); }
        }

        [EntityProperty(Id = "lastError", FriendlyName = "Last Error",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LastError
        {
            get { return _lastError; }
            private set { SetAndNotify("lastError", value, ref _lastError); }
        }

        [EntityProperty(Id = "deviceInfo", FriendlyName = "Matrix",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceInfo
        {
            get { return _deviceInfo; }
            private set { SetAndNotify("deviceInfo", value, ref _deviceInfo); }
        }

        [EntityProperty(Id = "outputsSummary", FriendlyName = "Outputs",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string OutputsSummary
        {
            get { return _outputsSummary; }
            private set { SetAndNotify("outputsSummary", value, ref _outputsSummary); }
        }

        [EntityProperty(Id = "licenseStatus", FriendlyName = "License Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LicenseStatus
        {
            get { return _licenseStatus; }
            private set { SetAndNotify("licenseStatus", value, ref _licenseStatus); }
        }

        [EntityProperty(Id = "standbyStatus", FriendlyName = "Standby Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string StandbyStatus
        {
            get { return _standbyStatus; }
            private set { SetAndNotify("standbyStatus", value, ref _standbyStatus); }
        }

        [EntityProperty(Id = "presetStatus", FriendlyName = "Preset Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string PresetStatus
        {
            get { return _presetStatus; }
            private set { SetAndNotify("presetStatus", value, ref _presetStatus); }
        }

        [EntityProperty(Id = "isAwake", FriendlyName = "Matrix On",
            Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsAwake
        {
            get { return _isAwake; }
            private set { SetAndNotify("isAwake", value, ref _isAwake); }
        }

        private IDictionary<string, PlatformManagedDevice> _managedDevices =
            new Dictionary<string, PlatformManagedDevice>(StringComparer.Ordinal);

        // The outputs shown as managed AV switcher devices.
        [EntityProperty(Id = "platform:managedDevices",
            Type = DriverEntityValueType.EntityDictionary,
            ItemTypeRef = "platform:ManagedDevice",
            FriendlyName = "Matrix Outputs")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices
        {
            get { return _managedDevices; }
            private set
            {
                // A null assignment is stored as an empty ordinal dictionary so readers never see
                // null.
                _managedDevices = value ?? new Dictionary<string, PlatformManagedDevice>(
                    StringComparer.Ordinal);
                if (!_suppressNotifications)
                {
                    NotifyPropertyChanged("platform:managedDevices",
                        CreateValueForEntries(_managedDevices));
                }
            }
        }

        [EntityCommand(Id = "setIsAwake", FriendlyName = "Set Matrix On")]
        public void SetIsAwake([EntityParameter(Id = "value",
            Type = DriverEntityValueType.Boolean)] bool value)
        {
            // True maps to Wake and false to Standby; both go through Send and so respect the
            // licence check.
            if (value) Wake();
            else Standby();
        }

        [EntityCommand(Id = "wake", FriendlyName = "Matrix Wake")]
        [EntityCommandMetadata(Programmable = true)]
        public void Wake()
        {
            // When the command is not sent (no controller, no licence or refused), the current
            // standby state is pushed again with force so a UI toggle falls back to the real
            // state.
            if (!Send(c => c.SetStandbyCommand(false)))
            {
                PublishDevice(force: true);
            }
        }

        [EntityCommand(Id = "standby", FriendlyName = "Matrix Standby")]
        [EntityCommandMetadata(Programmable = true)]
        public void Standby()
        {
            if (!Send(c => c.SetStandbyCommand(true)))
            {
                PublishDevice(force: true);
            }
        }

        [EntityCommand(Id = "setPreset", FriendlyName = "Set Preset")]
        public void SetPreset([EntityParameter(Id = "value",
            Type = DriverEntityValueType.String)] string value)
        {
            RecallPresetText(value);
        }

        [EntityCommand(Id = "allDisplaysOn", FriendlyName = "All Displays On (CEC)")]
        [EntityCommandMetadata(Programmable = true)]
        public void AllDisplaysOn()
        {
            // The result of Send is ignored here, so a blocked display command leaves no trace
            // except the log line written by Send.
            Send(c => c.DisplayPowerAll(true));
        }

        [EntityCommand(Id = "allDisplaysOff", FriendlyName = "All Displays Off (CEC)")]
        [EntityCommandMetadata(Programmable = true)]
        public void AllDisplaysOff()
        {
            Send(c => c.DisplayPowerAll(false));
        }

        [EntityCommand(Id = "reconnect", FriendlyName = "Reconnect")]
        [EntityCommandMetadata(Programmable = true)]
        public void Reconnect()
        {
            // Does nothing before the controller exists or while no host is configured, so it
            // cannot start a connection with no address.
            if (_controller != null && !string.IsNullOrWhiteSpace(_host))
                _controller.Restart();
        }

        [EntityCommand(Id = "refreshAll", FriendlyName = "Refresh All")]
        [EntityCommandMetadata(Programmable = true)]
        public void RefreshAll()
        {
            Send(c => c.RefreshAll());
        }

        [EntityCommand(Id = "checkLicense", FriendlyName = "Check License")]
        [EntityCommandMetadata(Programmable = true)]
        public void CheckLicense()
        {
            // Does nothing before ApplyLicense has created the licence.
            _license?.CheckNow();
        }

        private void RecallPresetText(string value)
        {
            int preset;
            // Short-circuits: text that is not an integer never reaches Send, and either failure
            // republishes the current preset so the selector returns to the real value.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out preset)
                || !Send(c => c.RecallPreset(preset)))
            {
                PublishDevice(force: true);
            }
        }

        private void RouteAllText(string value)
        {
            int input;
            // Non-numeric input is dropped without republishing, unlike preset recall; the
            // controller decides whether the number is a valid input.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out input))
            {
                return;
            }
            Send(c => c.RouteAll(input));
        }

        private void SavePresetText(string value)
        {
            int preset;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out preset))
                Send(c => c.SavePreset(preset));
        }

        // Commands are blocked without a valid licence.
        internal bool Send(Func<MatrixController, bool> action)
        {
            // The field is read once into a local so a concurrent change cannot swap the
            // controller between the null check and the call; the return value is the action's own
            // result.
            var controller = _controller;
            if (controller == null) return false;
            if (!IsLicensed)
            {
                LogInfo("Comando ignorado (licença)");
                return false;
            }
            return action(controller);
        }

        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Test is handled exactly like Apply, so testing a configuration also connects to the
            // host.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply
                || action == DataDrivenConfigurationController.ApplyConfigurationAction.Test)
            {
                var previousLanguage = _language;
                var previousNames = NamesKey();
                var previousModel = _model;
                // Order matters: values are read first so EnsureController gives a new controller
                // the chosen model, and the licence then receives the current language and key.
                ApplyValues(values);
                EnsureController();
                ApplyLicense();
                // The model is compared by reference, so it counts as changed only when a
                // different MatrixModel object is chosen; choice lists and children are then
                // rebuilt for its port counts.
                if (!ReferenceEquals(previousModel, _model))
                {
                    _controller.SetModel(_model);
                    ReloadModelDefinitions();
                    ReconcileChildren();
                }
                // A language change already includes a full name refresh through
                // RefreshPresentation, so names are refreshed on their own only when the language
                // stayed the same.
                if (previousLanguage != _language)
                {
                    RefreshPresentation();
                }
                else if (previousNames != NamesKey() || !ReferenceEquals(previousModel, _model))
                {
                    RefreshNames();
                }
                UpdateSummaries();
                // An empty host stops any running connection and reports the error under the
                // IpAddress item, but the other values read above stay applied.
                if (string.IsNullOrWhiteSpace(_host))
                {
                    _controller.Stop();
                    ConnectionStatus = Strings.NotConfigured;
                    return new ConfigurationItemErrors(
                        new Dictionary<string, string> {
                            { "IpAddress",
                              "The matrix IP address is required." } },
                        "The matrix IP address is required.");
                }
                // Reached only with a non-empty host, after the model, names and licence have been
                // updated.
                _controller.Configure(_host, _port);
            }
            else if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Deconfigure)
            {
                // Deconfigure clears only the host; the model, names, children and licence are
                // kept for a later Apply.
                _host = string.Empty;
                _controller?.Stop();
                ConnectionStatus = Strings.NotConfigured;
            }

            // A null result tells the configuration controller that there were no errors.
            return null;
        }

        private void ApplyValues(IDictionary<string, DriverEntityValue?> values)
        {
            DriverEntityValue? value;
            // Only keys present with a value change state, so a partial update leaves every other
            // setting as it was.
            if (values.TryGetValue("IpAddress", out value) && value.HasValue)
                _host = (ConfigValues.ReadString(value.Value) ?? _host).Trim();
            if (values.TryGetValue("TcpPort", out value) && value.HasValue)
                _port = WyreStormProtocol.Clamp(ConfigValues.ReadInt(value.Value, _port), 1, 65535);
            if (values.TryGetValue("Model", out value) && value.HasValue)
            {
                var text = (ConfigValues.ReadString(value.Value) ?? string.Empty).Trim();
                var model = WyreStormProtocol.FindModel(text);
                // Unrecognised text is kept as a warning and the default model is used; empty text
                // selects the default model with no warning.
                _modelWarning = model == null && text.Length > 0 ? text : string.Empty;
                if (model == null && text.Length > 0)
                    LogError("Modelo desconhecido: " + text);
                _model = model ?? WyreStormProtocol.DefaultModel;
            }

            DriverEntityValue? language;
            if (values.TryGetValue("Language", out language) && language.HasValue)
            {
                // A null read keeps the previous language; unlike the other text values it is not
                // trimmed.
                _language = ConfigValues.ReadString(language.Value) ?? _language;
            }
            // Names are looked up as InputName1 to InputNameN and OutputName1 to OutputNameN up to
            // MaxPorts regardless of model, so names for unused ports survive a model change.
            for (var i = 1; i <= WyreStormProtocol.MaxPorts; i++)
            {
                DriverEntityValue? name;
                if (values.TryGetValue("InputName" + i.ToString(), out name)
                    && name.HasValue)
                    _inputNames[i] = (ConfigValues.ReadString(name.Value) ?? string.Empty).Trim();
                DriverEntityValue? outputName;
                if (values.TryGetValue("OutputName" + i.ToString(), out outputName)
                    && outputName.HasValue)
                    _outputNames[i] = (ConfigValues.ReadString(outputName.Value) ?? string.Empty).Trim();
            }
            DriverEntityValue? licenseKey;
            if (values.TryGetValue("LicenseKey", out licenseKey) && licenseKey.HasValue)
                _licenseKey = (ConfigValues.ReadString(licenseKey.Value) ?? string.Empty).Trim();
        }

        private string NamesKey()
        {
            // A single comparable string of every name, taken before and after applying values to
            // decide whether names changed; null entries join as empty text.
            return string.Join("|", _inputNames) + "#" + string.Join("|", _outputNames);
        }

        // The user's name, or the default name; 0 is the off source.
        internal string InputName(int input)
        {
            // 0 is the off source; any other number outside 1 to MaxPorts gets the unknown label
            // instead of indexing past the array.
            if (input == 0) return Strings.OffSource;
            if (input < 1 || input > WyreStormProtocol.MaxPorts) return Strings.Unknown;
            return string.IsNullOrEmpty(_inputNames[input]) ? Strings.DefaultInputName(input) : _inputNames[input];
        }

        internal string OutputName(int output)
        {
            // Assumes output lies within 0 to MaxPorts; callers pass child output numbers, which
            // run from 1 up to the model's output count.
            return string.IsNullOrEmpty(_outputNames[output]) ? Strings.DefaultOutputName(output) : _outputNames[output];
        }

        internal IEnumerable<KeyValuePair<string, string>> SourceOptions()
        {
            var model = _model;
            // Keys are invariant numbers, so a model with 4 inputs that supports off yields keys
            // 1, 2, 3, 4 and then 0 for the off source.
            var options = Enumerable.Range(1, model.Inputs)
                .Select(i => new KeyValuePair<string, string>(
                    i.ToString(CultureInfo.InvariantCulture), InputName(i)))
                .ToList();
            if (model.SupportsOff)
                options.Add(new KeyValuePair<string, string>("0", Strings.OffSource));
            return options;
        }

        private IEnumerable<KeyValuePair<string, string>> PresetOptions()
        {
            var model = _model;
            // Lazy sequence of keys 1 to model.Presets with localised preset names;
            // ReloadModelDefinitions materialises it.
            return Enumerable.Range(1, model.Presets)
                .Select(i => new KeyValuePair<string, string>(
                    i.ToString(CultureInfo.InvariantCulture), Strings.PresetName(i)));
        }

        // Rebuild the model-dependent controls whenever the model changes.
        private void ReloadModelDefinitions()
        {
            var presetOptions = PresetOptions().ToList();
            var sourceOptions = SourceOptions().ToList();
            // The fingerprint covers keys and labels, so a renamed input or a language change also
            // counts as a change even when counts stay the same.
            var key = string.Join("|", presetOptions.Select(o => o.Key + "=" + o.Value)) + "#" +
                      string.Join("|", sourceOptions.Select(o => o.Key + "=" + o.Value));
            if (key == _presetKey)
                return;
            // The first registration, made from the constructor, does not raise a definition
            // change.
            var changed = _presetKey != null;
            _presetKey = key;
            // The preset selector and the three choice commands are replaced under the definition
            // lock so the platform never sees them half rebuilt.
            using (DefinitionLock.Enter())
            {
                AddProperty(this, "preset",
                    DynamicDefinitions.Selector(
                        "Preset",
                        presetOptions,
                        e => ((WyreStormPlatformDriver)e)._preset));
                // Each command is removed before being added again, so the choice lists match the
                // current options.
                RemoveCommand("recallPreset");
                AddCommand(this, "recallPreset",
                    DynamicDefinitions.ChoiceCommand("recallPreset", "Recall Preset",
                        "Preset", presetOptions, RecallPresetText));
                RemoveCommand("savePreset");
                AddCommand(this, "savePreset",
                    DynamicDefinitions.ChoiceCommand("savePreset", "Save Preset",
                        "Preset", presetOptions, SavePresetText));
                RemoveCommand("routeAll");
                AddCommand(this, "routeAll",
                    DynamicDefinitions.ChoiceCommand("routeAll", "All Outputs to Source",
                        "Source", sourceOptions, RouteAllText));
            }
            // The definition-changed event is raised only for a real change after the first load,
            // telling the platform to reread the dynamic definitions.
            if (changed && !_suppressNotifications)
                RaiseDefinitionChangedEvent();
        }

        private void EnsureController()
        {
            // Runs on every Apply, but builds the controller only once; later model changes go
            // through SetModel instead.
            if (_controller != null)
                return;
            var controller = new MatrixController(LogInfo)
            {
                CommandsAllowed = () => IsLicensed,
            };
            // The model is set before the test hook runs, and handlers are attached before the
            // field is assigned, so the first events already find a fully set up controller.
            controller.SetModel(_model);
            ControllerSetup?.Invoke(controller);
            controller.StateChanged += OnStateChanged;
            controller.OutputChanged += OnOutputChanged;
            _controller = controller;
            // Must follow the assignment above, because ReconcileChildren does nothing while
            // _controller is null; the initial state is then published once by hand.
            ReconcileChildren();
            OnStateChanged();
        }

        private void OnStateChanged()
        {
            // The field is read once into a local so the handler works with a single controller
            // throughout.
            var controller = _controller;
            if (controller == null)
                return;
            var online = controller.IsOnline;
            OnlineIndicatorIsOnline = true;
            ReadyIndicatorIsReady = true;
            // The status text comes from StateText, and the last error is shown only while offline
            // and cleared once online.
            ConnectionStatus = StateText(controller);
            LastError = online ? string.Empty : controller.LastError;
            PublishDevice(force: false);
            // Works on a snapshot, so the children are updated outside the lock.
            foreach (var child in Snapshot())
                child.SetOnline(online);
        }

        // A switcher in standby shows as off, not as unreachable.
        private void PublishDevice(bool force)
        {
            var controller = _controller;
            // Standby is a nullable flag: null means the state is not known yet, which the text
            // helpers and IsAwake below treat separately from true or false.
            var standby = controller?.Standby;
            DeviceInfo = Strings.DeviceInfo(_model, controller?.Firmware, standby);
            StandbyStatus = Strings.StandbyText(_model, standby);
            // Without a controller the preset counts as 0, which the preset value below turns into
            // empty text.
            var preset = controller == null ? 0 : controller.LastPreset;
            PresetStatus = Strings.PresetText(preset, _model.Presets);
            // Any preset of 0 or less is published as empty text so the selector shows no choice,
            // while 3 is published as "3".
            var presetValue = preset <= 0 ? string.Empty
                : preset.ToString(CultureInfo.InvariantCulture);
            // A forced publish renotifies the preset even when unchanged, so a selector the user
            // moved snaps back to the real value.
            if (presetValue != _preset || force)
            {
                _preset = presetValue;
                if (!_suppressNotifications)
                    NotifyPropertyChanged("preset", new DriverEntityValue(_preset));
            }
            // Only a known standby counts as off; an unknown state (null) is shown as awake.
            IsAwake = standby != true;
            // SetAndNotify does not notify an unchanged value, so a forced publish sends isAwake
            // explicitly to reset a toggle the UI already flipped.
            if (force && !_suppressNotifications)
                NotifyPropertyChanged("isAwake", new DriverEntityValue(_isAwake));
        }

        private void UpdateSummaries()
        {
            // An unknown model name replaces the outputs summary with a warning naming the text
            // the user entered.
            OutputsSummary = string.IsNullOrEmpty(_modelWarning)
                ? Strings.OutputsSummary(_model) : Strings.UnknownModel(_modelWarning);
            PublishDevice(force: false);
        }

        private string StateText(MatrixController c)
        {
            // Online text includes a commands-blocked note while the licence is invalid;
            // disconnected text shows the retry countdown when one is pending.
            switch (c.State)
            {
                case MatrixState.Connecting: return Strings.Connecting;
                case MatrixState.Online:
                    return IsLicensed ? Strings.Connected
                        : Strings.Connected + " - " + Strings.CommandsBlocked;
                case MatrixState.Disconnected:
                    return c.RetrySeconds > 0 ? Strings.RetryIn(c.RetrySeconds)
                        : Strings.Disconnected;
                // Any other state reads as not configured while no host is set, and as
                // disconnected otherwise.
                default: return string.IsNullOrWhiteSpace(_host) ? Strings.NotConfigured : Strings.Disconnected;
            }
        }

        private void OnOutputChanged(int output)
        {
            WyreStormOutputEntity child;
            // The child is looked up under the lock but updated outside it, so a slow ApplyState
            // never holds the lock.
            lock (_lock) _children.TryGetValue(output, out child);
            child?.ApplyState();
        }

        // Create children for new outputs; retire ones beyond the model's.
        private void ReconcileChildren()
        {
            // Without a controller there is nothing to attach children to; EnsureController calls
            // this again once the controller exists.
            var controller = _controller;
            if (controller == null)
                return;
            var count = _model.Outputs;
            var added = new List<ConfigurableDriverEntity>();
            var addedChildren = new List<WyreStormOutputEntity>();
            var removed = new List<string>();
            lock (_lock)
            {
                // Checked under the same lock Dispose uses, so no child is created after disposal
                // has started.
                if (_disposed)
                    return;
                // Existing outputs are kept as they are, so switching from 4 to 8 outputs creates
                // children only for 5 to 8.
                for (var output = 1; output <= count; output++)
                {
                    if (_children.ContainsKey(output))
                        continue;
                    var subKey = OutputId(output);
                    var child = new WyreStormOutputEntity(subKey, output, this, _resources,
                        _args.DriverDataDirectoryPath);
                    _children[output] = child;
                    added.Add(new ConfigurableDriverEntity(subKey, child, null));
                    addedChildren.Add(child);
                }
                // Outputs above the new count are stopped and dropped, so switching from 8 to 4
                // removes 5 to 8; the key list is copied first so the dictionary can be changed
                // inside the loop.
                foreach (var output in _children.Keys.Where(o => o > count).ToList())
                {
                    _children[output].Stop();
                    _children.Remove(output);
                    removed.Add(OutputId(output));
                }
            }
            // The platform is told about added and removed sub-controllers outside the lock, and
            // new children start only after they have been registered.
            if (added.Count > 0 || removed.Count > 0)
            {
                LogInfo("Saídas WyreStorm: +" + added.Count + " -" + removed.Count);
                UpdateSubControllers(added.Count == 0 ? null : added,
                    removed.Count == 0 ? null : removed);
                foreach (var child in addedChildren)
                    child.Start();
            }
            // Runs even when no child changed, because names or model name may still differ;
            // PublishManaged itself decides whether to notify.
            PublishManaged();
        }

        // The outputs as managed AV switcher devices.
        private void PublishManaged()
        {
            // Built in output order with keys output_1, output_2 and so on, each carrying the
            // output name, the model name and an id built from the driver id and the output
            // number.
            var devices = new Dictionary<string, PlatformManagedDevice>(StringComparer.Ordinal);
            foreach (var child in Snapshot().OrderBy(c => c.Output))
            {
                devices[OutputId(child.Output)] = new PlatformManagedDevice(
                    DeviceUxCategory.AvSwitcher, OutputName(child.Output), "WyreStorm",
                    _model.Name, "wyrestorm-" + _args.DriverId + "-out" + child.Output);
            }
            // Notify only on change so a settled driver stays quiet.
            if (devices.Count != _managedDevices.Count
                || devices.Any(kv => !_managedDevices.TryGetValue(kv.Key, out var current)
                                     || current.Name != kv.Value.Name
                                     || current.Model != kv.Value.Model))
            {
                // Reached only when the count, a key, a name or a model differs from what was last
                // published.
                ManagedDevices = devices;
            }
        }

        // A name changed in the configuration: reload the choice lists and republish.
        private void RefreshNames()
        {
            // Choice lists first, then the managed devices, then each child's source list and
            // state, so children build on the new names.
            ReloadModelDefinitions();
            PublishManaged();
            foreach (var child in Snapshot())
            {
                child.ReloadSources();
                child.Refresh();
            }
        }

        // The language changed: update the fixed labels and rebuild everything in it.
        private void RefreshPresentation()
        {
            // The fixed labels are renotified in the new language before the status, licence text
            // and names are rebuilt.
            LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
            if (_controller != null) OnStateChanged();
            if (_license != null) LicenseStatus = _license.Text;
            RefreshNames();
        }

        private List<WyreStormOutputEntity> Snapshot()
        {
            // Copy taken under the lock so callers iterate outside it.
            lock (_lock) return _children.Values.ToList();
        }

        internal static string OutputId(int output)
        {
            // The same id serves as the sub-controller key and the managed-device key, so both
            // stay aligned for each output.
            return "output_" + output.ToString(CultureInfo.InvariantCulture);
        }

        private void ApplyLicense()
        {
            // After the first call only the language and key are pushed to the existing licence;
            // it is never rebuilt.
            if (_license != null)
            {
                _license.SetLocale(_language);
                _license.SetLicenseKey(_licenseKey);
                return;
            }
            // Products holds one entry keyed by LicenseDriverId; Locale follows the configured
            // language.
            var config = new LicenseConfig
            {
                DriverClass = "WYRESTORM_MATRIX_CRESTRON",
                PersistKey = "WYRESTORM_MATRIX",
                DriverVersion = DriverVersion,
                DriverName = "EvvoNia WyreStorm Matrix",
                Locale = _language,
                Products = { [LicenseDriverId] = new LicenseProduct("MATRIX") },
            };
            // The test factory takes precedence; otherwise the licence is built with a host bound
            // to this driver's id and logger.
            var license = LicenseFactory != null
                ? LicenseFactory(config)
                : new EvvoNiaLicense(config, new CrestronLicenseHost(_args.DriverId, null, LogInfo),
                    LogInfo, null, null, null);
            // The handler is attached before Start so a status change raised during Start is not
            // missed, and the validity seen right after Start seeds the transition check.
            license.StatusChanged += OnLicenseStatusChanged;
            _license = license;
            license.Start(_licenseKey);
            _licenseWasValid = license.IsValid;
            LicenseStatus = license.Text;
        }

        private void OnLicenseStatusChanged(LicenseStatus status)
        {
            // The status text is always updated; everything below runs only when validity flips.
            LicenseStatus = status.Text;
            var valid = status.IsValid;
            if (valid == _licenseWasValid)
            {
                return;
            }
            _licenseWasValid = valid;
            if (!valid)
            {
                // Only the change to invalid is logged as an error; becoming valid is logged by
                // nothing here.
                LogError("Licença inválida, comandos bloqueados: " + status.StatusText);
            }
            // The status refresh runs on a background task stored in LicenseTask, so tests can
            // await it and the licence callback is not held up by the controller.
            LicenseTask = Task.Run(() =>
            {
                if (!_disposed && _controller != null)
                {
                    ConnectionStatus = StateText(_controller);
                    if (valid)
                    {
                        // On becoming valid all state is read again, since commands and refreshes
                        // may have been blocked while the licence was invalid.
                        _controller.RefreshAll();
                    }
                }
            });
        }

        internal void LogInfo(string message)
        {
            // Logging is skipped when the creation args supplied no logger.
            _logger?.Log(_driverLogId, LogEntryLevel.Info, message);
        }

        internal void LogError(string message)
        {
            _logger?.Log(_driverLogId, LogEntryLevel.Error, message);
        }

        private void SetAndNotify(string propertyId, string value, ref string field)
        {
            // Null is stored as empty, so a null after an empty value counts as no change and
            // sends no notification.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(propertyId, new DriverEntityValue(value));
            }
        }

        private void SetAndNotify(string propertyId, bool value, ref bool field)
        {
            // Unchanged values send nothing, so repeated state events stay quiet.
            if (field == value)
            {
                return;
            }
            field = value;
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(propertyId, new DriverEntityValue(value));
            }
        }

        public override void Dispose()
        {
            List<WyreStormOutputEntity> children;
            // The flag is set under the lock so a second call returns at once and
            // ReconcileChildren stops creating children.
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                children = _children.Values.ToList();
            }
            // Children are stopped and disposed outside the lock, then the controller, the licence
            // and finally the base entity.
            foreach (var child in children)
            {
                child.Stop();
                child.Dispose();
            }
            _controller?.Dispose();
            _license?.Dispose();
            base.Dispose();
        }
    }
}
