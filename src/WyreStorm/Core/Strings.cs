/*
 * Holds the user-facing text in Portuguese and English. The private constructor limits it to the
 * two shared instances, which For picks from a language code. Each property or method returns the
 * Portuguese or the English text depending on _pt, and some methods format values from
 * MatrixModel.
 */
using System;

namespace EvvoNia.WyreStorm.Core
{
    public sealed class Strings
    {
        private readonly bool _pt;

        private Strings(bool portuguese) { _pt = portuguese; }
        public bool IsPortuguese { get { return _pt; } }

        public static readonly Strings Portuguese = new Strings(true);
        public static readonly Strings English = new Strings(false);

        /// <summary>
        /// Any code starting with "en", in any case, selects English; anything else, including
        /// null, gives Portuguese. For example "en-US" gives English and "es" gives Portuguese.
        /// </summary>
        public static Strings For(string language)
        {
            return language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Portuguese;
        }

        /// <summary>
        /// Each id listed here has its own case in Label.
        /// </summary>
        public static readonly string[] LabelIds = new[]
        {
            "lblPlatformTitle", "lblStatus", "lblConnection", "lblReconnect", "lblMatrix", "lblPreset", "lblOutputs",
            "lblRefresh", "lblLicense", "lblCheckLicense", "lblSource", "lblDisplay", "lblDisplayOn", "lblDisplayOff", "lblAllDisplaysOff"
        };

        /// <summary>
        /// An unknown id is returned unchanged.
        /// </summary>
        public string Label(string id)
        {
            switch (id)
            {
                case "lblPlatformTitle": return _pt ? "Matriz WyreStorm" : "WyreStorm Matrix";
                case "lblStatus": return "Status";
                case "lblConnection": return _pt ? "Conexão" : "Connection";
                case "lblReconnect": return _pt ? "Reconectar" : "Reconnect";
                case "lblMatrix": return _pt ? "Matriz ligada" : "Matrix on";
                case "lblPreset": return _pt ? "Cenário (preset)" : "Preset";
                case "lblOutputs": return _pt ? "Saídas" : "Outputs";
                case "lblRefresh": return _pt ? "Atualizar" : "Refresh";
                case "lblLicense": return _pt ? "Licença" : "License";
                case "lblCheckLicense": return _pt ? "Verificar" : "Check";
                case "lblSource": return _pt ? "Fonte" : "Source";
                case "lblDisplay": return _pt ? "TV" : "TV";
                case "lblDisplayOn": return _pt ? "Ligar" : "On";
                case "lblDisplayOff": return _pt ? "Desligar" : "Off";
                case "lblAllDisplaysOff": return _pt ? "Todas as TVs" : "All displays";
                default: return id;
            }
        }

        public string NotConfigured { get { return _pt ? "Informe o IP da matriz" : "Enter the matrix IP"; } }
        public string Connecting { get { return _pt ? "Conectando..." : "Connecting..."; } }
        public string Connected { get { return _pt ? "Conectado" : "Connected"; } }
        public string Disconnected { get { return _pt ? "Desconectado" : "Disconnected"; } }
        public string CommandsBlocked { get { return _pt ? "comandos bloqueados (licença)" : "commands blocked (license)"; } }

        public string UnknownModel(string text)
        {
            // Names DefaultModel as the model used instead.
            return _pt ? "Modelo \"" + text + "\" desconhecido, usando " + WyreStormProtocol.DefaultModel.Name
                       : "Unknown model \"" + text + "\", using " + WyreStormProtocol.DefaultModel.Name;
        }

        public string RetryIn(int seconds)
        {
            return _pt ? "Desconectado - nova tentativa em " + seconds + " s" : "Disconnected - retrying in " + seconds + " s";
        }

        /// <summary>
        /// For example a model named X with 4 inputs and 4 outputs, firmware "1.0" and standby true
        /// gives "X (4x4) - Firmware 1.0 - standby" in English. False or null standby, and empty
        /// firmware, add nothing.
        /// </summary>
        public string DeviceInfo(MatrixModel model, string firmware, bool? standby)
        {
            string text = model.Name + " (" + model.Inputs + "x" + model.Outputs + ")";
            if (!string.IsNullOrEmpty(firmware))
                text += " - Firmware " + firmware;
            if (standby == true)
                text += _pt ? " - em standby" : " - standby";
            return text;
        }

        public string StandbyText(MatrixModel model, bool? standby)
        {
            // Models without standby get an explanation, and an unknown state gives an empty
            // string.
            if (!model.SupportsStandby) return _pt ? "Modelo sem standby" : "No standby on this model";
            if (standby == null) return string.Empty;
            return standby == true ? (_pt ? "Standby" : "Standby") : (_pt ? "Ligada" : "On");
        }

        public string PresetText(int preset, int count)
        {
            // For example preset 3 of 8 gives "Last: 3 / 8", and preset 0 gives the range "1 to
            // 8".
            return preset > 0 ? (_pt ? "Último: " : "Last: ") + preset + " / " + count
                              : (_pt ? "1 a " : "1 to ") + count;
        }

        /// <summary>
        /// The same text in both languages.
        /// </summary>
        public string PresetName(int preset) { return "Preset " + preset; }
        public string OutputsSummary(MatrixModel model)
        {
            return _pt ? model.Outputs + " saídas / " + model.Inputs + " entradas" : model.Outputs + " outputs / " + model.Inputs + " inputs";
        }
        public string DefaultOutputName(int output) { return (_pt ? "Saída " : "Output ") + output; }
        public string DefaultInputName(int input) { return (_pt ? "Entrada " : "Input ") + input; }
        public string OffSource { get { return _pt ? "Desligada" : "Off"; } }
        /// <summary>
        /// Shown in both languages for an unknown value.
        /// </summary>
        public string Unknown { get { return "--"; } }
        public string Offline { get { return "Offline"; } }
    }
}
