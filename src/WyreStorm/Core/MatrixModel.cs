/*
 * Immutable description of one controllable matrix product: port counts, command prefixes, preset
 * count and style, and feature flags. MatrixController validates commands against these values and
 * sizes its loops by them.
 */
using System.Globalization;

namespace EvvoNia.WyreStorm.Core
{
    /// <summary>A WyreStorm product the platform can control.</summary>
    public sealed class MatrixModel
    {
        public MatrixModel(string name, int inputs, int outputs, string inPrefix, string outPrefix,
                           string[] cecPrefixes, bool supportsOff, int presets, PresetStyle presetStyle, bool supportsStandby)
        {
            Name = name;
            Inputs = inputs;
            Outputs = outputs;
            InPrefix = inPrefix;
            OutPrefix = outPrefix;
            CecPrefixes = cecPrefixes;
            SupportsOff = supportsOff;
            Presets = presets;
            PresetStyle = presetStyle;
            SupportsStandby = supportsStandby;
        }

        /// <summary>Model name.</summary>
        public string Name { get; }
        public int Inputs { get; }
        public int Outputs { get; }
        public string InPrefix { get; }
        public string OutPrefix { get; }
        public string[] CecPrefixes { get; }
        /// <summary>
        /// When false, MatrixController rejects input 0 (off) for routing.
        /// </summary>
        public bool SupportsOff { get; }
        /// <summary>Number of presets the unit offers.</summary>
        public int Presets { get; }
        public PresetStyle PresetStyle { get; }
        /// <summary>
        /// Gates standby commands and the standby query in MatrixController.
        /// </summary>
        public bool SupportsStandby { get; }

        /// <summary>
        /// Appends the number in invariant culture, so Input(3) is InPrefix followed by "3"
        /// whatever the current culture is.
        /// </summary>
        public string Input(int input) { return InPrefix + input.ToString(CultureInfo.InvariantCulture); }
        public string Output(int output) { return OutPrefix + output.ToString(CultureInfo.InvariantCulture); }

        public override string ToString() { return Name; }
    }
}
