/*
 * Pins down WyreStormProtocol's behaviour: how loosely typed model names are matched, how reply
 * lines become a MatrixMessage, and what each model's command dialect and the byte encoding look
 * like.
 */
using System.Linq;
using EvvoNia.WyreStorm.Core;
using Xunit;

namespace EvvoNia.WyreStorm.Tests
{
    public class WyreStormProtocolTests
    {
        /// <summary>
        /// Matching ignores case and surrounding spaces. It accepts '/' for '-', a missing MX-
        /// prefix, missing hyphens and trailing words, and prefers the longer exact name. A
        /// fragment, a name of only hyphens, or null gives null.
        /// </summary>
        [Theory]
        [InlineData(" mx-0808/h2a ", "MX-0808-H2A")]
        [InlineData("0808H2A", "MX-0808-H2A")]
        [InlineData("MX-0404-HDMI rev2", "MX-0404-HDMI")]
        [InlineData("MX-0808-H2A-MK2", "MX-0808-H2A-MK2")]
        [InlineData("H2A", null)]
        [InlineData("--", null)]
        [InlineData(null, null)]
        public void FindModel(string text, string expected)
        {
            Assert.Equal(expected, WyreStormProtocol.FindModel(text)?.Name);
        }

        /// <summary>
        /// "all" reads as output 0, and both a bare STANDBY and "standby on" set Flag. PRESET_V
        /// needs no space before its number. VER's prefix is stripped, while a line like ARM_V1.05
        /// is a Version kept whole. Unknown lines come back as Other with the whole line as Text.
        /// </summary>
        [Theory]
        [InlineData("MP hdmiin2 hdmiout7", MatrixMessageKind.Route, 2, 7, false, null)]
        [InlineData("sw in3 all", MatrixMessageKind.Route, 3, 0, false, null)]
        [InlineData("STANDBY", MatrixMessageKind.Standby, 0, 0, true, null)]
        [InlineData("standby on", MatrixMessageKind.Standby, 0, 0, true, null)]
        [InlineData("STANDBY OFF", MatrixMessageKind.Standby, 0, 0, false, null)]
        [InlineData("WAKE", MatrixMessageKind.Standby, 0, 0, false, null)]
        [InlineData("PRESET_V12", MatrixMessageKind.Preset, 12, 0, false, null)]
        [InlineData("VER 1.2.3", MatrixMessageKind.Version, 0, 0, false, "1.2.3")]
        [InlineData("ARM_V1.05", MatrixMessageKind.Version, 0, 0, false, "ARM_V1.05")]
        [InlineData("SAVE PRESET 2", MatrixMessageKind.Other, 0, 0, false, "SAVE PRESET 2")]
        public void Parse(string line, MatrixMessageKind kind, int input, int output, bool flag, string text)
        {
            MatrixMessage message = WyreStormProtocol.Parse(line);
            Assert.Equal(kind, message.Kind);
            Assert.Equal(input, message.Input);
            Assert.Equal(output, message.Output);
            Assert.Equal(flag, message.Flag);
            Assert.Equal(text, message.Text);
            // A blank line gives null rather than a message.
            Assert.Null(WyreStormProtocol.Parse("  "));
        }

        [Fact]
        public void CommandsFollowEachModelsDialect()
        {
            MatrixModel kit = WyreStormProtocol.DefaultModel;
            MatrixModel h2a = WyreStormProtocol.FindModel("MX-0808-H2A");
            MatrixModel scaler = WyreStormProtocol.FindModel("MX-1616-SCL");

            // Models differ in their port prefixes, in whether CEC power goes out once per port
            // type, and in their preset verbs.
            Assert.Equal("SET SW hdmiin3 hdmiout2", WyreStormProtocol.Switch(h2a, 3, 2));
            Assert.Equal("SET SW in0 all", WyreStormProtocol.SwitchAll(kit, 0));
            Assert.Equal("GET MP out4", WyreStormProtocol.Query(scaler, 4));
            Assert.Equal(new[] { "SET CEC_PWR hdmi2 on", "SET CEC_PWR hdbt2 on" }, WyreStormProtocol.CecPower(kit, 2, true).ToArray());
            Assert.Equal("RESTORE PRESET 5", WyreStormProtocol.RecallPreset(h2a, 5));
            Assert.Equal("GET PRESET_V 5", WyreStormProtocol.RecallPreset(scaler, 5));
            Assert.Equal("SAVE PRESET 1", WyreStormProtocol.SavePreset(h2a, 1));
            Assert.Equal("SET PRESET_V 1", WyreStormProtocol.SavePreset(scaler, 1));
            // Encode turns a character outside ASCII into '?' and ends the line with CR LF.
            Assert.Equal(new byte[] { (byte)'W', (byte)'?', 13, 10 }, WyreStormProtocol.Encode("Wé"));
        }
    }
}
