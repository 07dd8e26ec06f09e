namespace EvvoNia.WyreStorm.Core
{
    /// <summary>
    /// Other is the zero value, so a default kind reads as Other.
    /// </summary>
    public enum MatrixMessageKind
    {
        Other,

        /// <summary>Current routing: input selection per output, 0 for the "all" form.</summary>
        Route,

        /// <summary>STANDBY / WAKE / STANDBY ON / STANDBY OFF state report.</summary>
        Standby,

        /// <summary>PRESET n / PRESET_V n / PRESET_A n report.</summary>
        Preset,

        /// <summary>Version reply.</summary>
        Version
    }

    /// <summary>
    /// One classified reply line.
    /// </summary>
    public sealed class MatrixMessage
    {
        /// <summary>
        /// Only Kind is fixed; fields a kind does not use keep 0, false or null.
        /// </summary>
        public MatrixMessage(MatrixMessageKind kind)
        {
            Kind = kind;
        }

        public MatrixMessageKind Kind { get; }

        /// <summary>Route: input port, 1-based. Preset: preset slot.</summary>
        public int Input { get; set; }

        /// <summary>Route: output port, 1-based - 0 for the "all" form.</summary>
        public int Output { get; set; }

        /// <summary>Standby: true for standby on.</summary>
        public bool Flag { get; set; }

        /// <summary>Version: the version text. Other: the whole line.</summary>
        public string Text { get; set; }
    }
}
