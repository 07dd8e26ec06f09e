using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.WyreStorm.Core
{
    /// <summary>
    /// How a matrix model recalls and saves presets: RESTORE/SAVE PRESET, or
    /// GET/SET PRESET_V.
    /// </summary>
    public enum PresetStyle
    {
        SaveRestore,
        PresetV
    }

    /// <summary>
    /// The WyreStorm dialect: ASCII text over TCP port 23, each command terminated
    /// by carriage return and line feed.
    /// </summary>
    public static class WyreStormProtocol
    {
        public const int DefaultPort = 23;
        /// <summary>Largest port count of any model.</summary>
        public const int MaxPorts = 16;
        /// <summary>Gap between commands, in milliseconds.</summary>
        public const int DefaultGapMs = 200;

        public const string Standby = "STANDBY";
        public const string Wake = "WAKE";
        public const string QueryStandby = "GET STANDBY";
        public const string QueryVersion = "GET VER";

        /// <summary>
        /// The 4x4 HDBaseT KIT unit, the first entry of <see cref="Models"/>.
        /// </summary>
        public static MatrixModel DefaultModel { get { return Models[0]; } }

        /// <summary>
        /// Matches a model name, ignoring case and anything that is not alphanumeric, and
        /// accepting a trailing tag after a known model name.
        /// </summary>
        public static MatrixModel FindModel(string text)
        {
            // Normalize turns " mx-0404/h2a " into "MX0404H2A"; null, empty or punctuation-only
            // text finds no model.
            string key = Normalize(text);
            if (key.Length == 0)
            {
                return null;
            }

            // An exact name wins over the looser rules below, whatever the list order.
            MatrixModel exact = Models.FirstOrDefault(delegate (MatrixModel m) { return Normalize(m.Name) == key; });
            if (exact != null)
            {
                return exact;
            }

            // A suffix of a model name of at least six characters, or a model name with a trailing tag.
            return Models.FirstOrDefault(delegate (MatrixModel m)
            {
                // A key of six or more characters may be the tail of a name, and the first listed
                // model wins, so "0808H2A" gives MX-0808-H2A, not MXV-0808-H2A. Shorter keys such
                // as "H2A" never match here.
                return Normalize(m.Name).EndsWith(key, StringComparison.Ordinal) && key.Length >= 6;
            })
                ?? Models.FirstOrDefault(delegate (MatrixModel m)
                {
                    // The first listed name the key begins with wins, e.g. "MX-0404-HDMI rev2"
                    // gives MX-0404-HDMI.
                    return key.StartsWith(Normalize(m.Name), StringComparison.Ordinal);
                });
        }

        private static string Normalize(string text)
        {
            return new string((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>
        /// These arrays must stay above Models: static fields initialise in textual order, so
        /// moving them below would leave those models with null CEC prefixes.
        /// </summary>
        private static readonly string[] Hdmi = { "hdmiout" };
        private static readonly string[] HdmiAndHdbt = { "hdmiout", "hdbtout" };
        private static readonly string[] Out = { "out" };

        /// <summary>
        /// Every supported model with its port counts, prefixes, preset slots and dialect.
        /// </summary>
        public static readonly IReadOnlyList<MatrixModel> Models = new[]
        {
            new MatrixModel("MX-0404-HDBT-H2A-KIT", 4, 4, "in", "out", new[] { "hdmi", "hdbt" }, false, 3, PresetStyle.SaveRestore, false),

            // 4K HDMI-input 4x4 matrices.
            new MatrixModel("MX-0404-HDMI",    4, 4, "hdmiin", "hdmiout", Hdmi, false, 3, PresetStyle.SaveRestore, false),
            new MatrixModel("MX-0404-H2A",     4, 4, "hdmiin", "hdmiout", Hdmi, true,  3, PresetStyle.SaveRestore, true),

            // HDMI-input matrices with their own HDMI outputs.
            new MatrixModel("MX-0606-H2A",     6, 6, "hdmiin", "hdmiout", Hdmi, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MX-0808-H2A",     8, 8, "hdmiin", "hdmiout", Hdmi, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MX-0808-H2A-MK2", 8, 8, "hdmiin", "hdmiout", Hdmi, true, 3, PresetStyle.SaveRestore, true),

            // Hybrid (HDMI + HDBaseT) models.
            new MatrixModel("MXV-0404-H2A-KIT", 4, 4, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, false),
            new MatrixModel("MXV-0408-H2A",     4, 8, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MXV-0606-H2A",     6, 6, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MXV-0606-H2A-70",  6, 6, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MXV-0808-H2A",     8, 8, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MXV-0808-H2A-70",  8, 8, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("MXV-0808-H2L",     8, 8, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, false),

            new MatrixModel("EXP-MX-0404-KIT", 4, 4, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),
            new MatrixModel("EXP-MX-0808-KIT", 8, 8, "hdmiin", "out", HdmiAndHdbt, true, 3, PresetStyle.SaveRestore, true),

            // 4K HDR / scaler.
            new MatrixModel("MX-0808-SCL",  8,  8, "in", "out", Out, false,  6, PresetStyle.SaveRestore, false),
            new MatrixModel("MX-0812-SCL",  8, 12, "in", "out", Out, true,   6, PresetStyle.SaveRestore, false),
            new MatrixModel("MX-1616-SCL", 16, 16, "in", "out", Out, false, 20, PresetStyle.PresetV, false),
        };

        // Route replies put input before output. The right-hand operand is either an output
        // port or the word all; port names may carry any letter prefix before "in"/"out".
        private static readonly Regex RouteRegex = new Regex(
            @"^(?:MP|SW)\s+(?:GET\s+)?[a-z]*in(\d+)\s+(?:[a-z]*out(\d+)|(all))\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts "PRESET 3", "PRESET_V12" and "preset_a 2"; only the leading digit run is
        /// captured.
        /// </summary>
        private static readonly Regex PresetRegex = new Regex(
            @"^PRESET(?:_V|_A)?\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 takes the text after "VER ", so "VER 1.2.3" gives "1.2.3"; group 2 takes a bare
        /// "ARM_V..." or "V1.05..." token whole.
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(
            @"^(?:VER\s+(\S.*)|(ARM_V\S+|V\d+\.\d+\S*))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>Route a single output.</summary>
        public static string Switch(MatrixModel m, int input, int output)
        {
            // Ports are not checked against the model. On MX-0808-H2A, Switch(m, 3, 2) gives "SET
            // SW hdmiin3 hdmiout2", and input 0 gives "hdmiin0".
            return "SET SW " + (input == 0 ? m.InPrefix + "0" : m.Input(input)) + " " + m.Output(output);
        }

        /// <summary>Input 0 means no source; <see cref="MatrixModel.SupportsOff" /> units only.</summary>
        public static string SwitchAll(MatrixModel m, int input)
        {
            return "SET SW " + (input == 0 ? m.InPrefix + "0" : m.Input(input)) + " all";
        }

        public static string QueryAll()
        {
            // The same for every model; route replies are read by RouteRegex.
            return "GET MP all";
        }

        public static string Query(MatrixModel m, int output)
        {
            return "GET MP " + m.Output(output);
        }

        /// <summary>One CEC power command per CEC prefix of the model.</summary>
        public static IEnumerable<string> CecPower(MatrixModel m, int output, bool on)
        {
            string state = on ? "on" : "off";
            foreach (string token in m.CecPrefixes)
            {
                // For output 2 on the KIT model this yields "SET CEC_PWR hdmi2 on", then "SET
                // CEC_PWR hdbt2 on"; nothing is built until enumerated.
                yield return "SET CEC_PWR " + token + output.ToString(CultureInfo.InvariantCulture) + " " + state;
            }
        }

        /// <summary>CEC power for every output at once.</summary>
        public static IEnumerable<string> CecPowerAll(MatrixModel m, bool on)
        {
            yield return "SET CEC_PWR all " + (on ? "on" : "off");
        }

        /// <summary>
        /// Recall a preset: GET PRESET_V on PRESET_V models, RESTORE PRESET on the others.
        /// </summary>
        public static string RecallPreset(MatrixModel m, int preset)
        {
            // The preset is not checked against Presets. MX-1616-SCL gets "GET PRESET_V 5",
            // the others "RESTORE PRESET 5".
            return (m.PresetStyle == PresetStyle.PresetV ? "GET PRESET_V " : "RESTORE PRESET ")
                + preset.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Save the current routing as a preset.</summary>
        public static string SavePreset(MatrixModel m, int preset)
        {
            return (m.PresetStyle == PresetStyle.PresetV ? "SET PRESET_V " : "SAVE PRESET ")
                + preset.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One command line, CRLF-terminated and ASCII-encoded.
        /// </summary>
        public static byte[] Encode(string command)
        {
            // CRLF is appended here, so a command already ending in CRLF goes out with two.
            // Encoding.ASCII turns non-ASCII characters into '?'.
            return Encoding.ASCII.GetBytes(command + "\r\n");
        }

        /// <summary>Classify one reply line.</summary>
        public static MatrixMessage Parse(string line)
        {
            // Null, empty or blank lines give null rather than a message.
            line = (line ?? string.Empty).Trim();
            if (line.Length == 0)
            {
                return null;
            }

            Match match = RouteRegex.Match(line);
            if (match.Success)
            {
                // Both captures are digit runs, so int.Parse throws only OverflowException, for a
                // run too long for int.
                int input = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                // Group 3 is the word "all": "MP hdmiin2 all" gives Input 2, Output 0, and "SW in3
                // out4" gives 3 and 4.
                int output = match.Groups[3].Success ? 0 : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                return new MatrixMessage(MatrixMessageKind.Route) { Input = input, Output = output };
            }

            string upper = line.ToUpperInvariant();
            // && binds tighter than ||, so a bare "STANDBY" or a "STANDBY ... ON" line counts as
            // standby.
            if (upper == Standby || upper.StartsWith("STANDBY ", StringComparison.Ordinal) && upper.EndsWith(" ON", StringComparison.Ordinal))
            {
                return new MatrixMessage(MatrixMessageKind.Standby) { Flag = true };
            }
            // "STANDBY OFF" fails the ON test above because it ends in "OFF", so it lands here
            // together with WAKE.
            if (upper == Wake || upper.StartsWith("STANDBY ", StringComparison.Ordinal) && upper.EndsWith(" OFF", StringComparison.Ordinal))
            {
                return new MatrixMessage(MatrixMessageKind.Standby) { Flag = false };
            }

            match = PresetRegex.Match(line);
            if (match.Success)
            {
                // The preset number is carried in Input.
                return new MatrixMessage(MatrixMessageKind.Preset)
                {
                    Input = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)
                };
            }

            match = VersionRegex.Match(line);
            if (match.Success)
            {
                return new MatrixMessage(MatrixMessageKind.Version)
                {
                    Text = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim()
                };
            }

            return new MatrixMessage(MatrixMessageKind.Other) { Text = line };
        }
    }
}
