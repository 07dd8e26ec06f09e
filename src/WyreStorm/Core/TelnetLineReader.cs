/*
 * Turns chunks of raw socket bytes into printable text lines and strips telnet commands out of
 * them. Push runs a byte-by-byte state machine whose state and partial line live in fields, so a
 * command or line split across two calls completes on the next call. Refusals for DO and WILL
 * options are appended to the caller's replies list. Clear resets the partial line and the state.
 */
using System.Collections.Generic;
using System.Text;

namespace EvvoNia.WyreStorm.Core
{
    /// <summary>
    /// Splits the device's reply stream into CR/LF terminated lines and refuses any
    /// telnet option negotiation. A '>' prompt at the start of a line is ignored.
    /// </summary>
    public sealed class TelnetLineReader
    {
        private const byte Iac = 255;
        private const byte Will = 251;
        private const byte Wont = 252;
        private const byte Do = 253;
        private const byte Dont = 254;
        private const byte Sb = 250;
        private const byte Se = 240;

        private readonly StringBuilder _line = new StringBuilder();
        /// <summary>
        /// 0 plain text, 1 after IAC, 2 after IAC plus a verb, 3 inside a subnegotiation, 4 after
        /// IAC inside a subnegotiation.
        /// </summary>
        private int _iacState;
        private byte _verb;

        public void Clear()
        {
            _line.Clear();
            _iacState = 0;
        }

        /// <summary>
        /// Appends option refusals to <paramref name="replies" /> and returns any complete printable lines.
        /// </summary>
        public IList<string> Push(byte[] buffer, int offset, int count, List<byte> replies)
        {
            List<string> lines = new List<string>();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = buffer[i];

                // After IAC, a verb waits for its option byte, SB starts a subnegotiation, and any
                // other byte ends the command with nothing emitted.
                if (_iacState == 1)
                {
                    if (b == Will || b == Wont || b == Do || b == Dont)
                    {
                        _verb = b;
                        _iacState = 2;
                        continue;
                    }
                    if (b == Sb)
                    {
                        _iacState = 3;
                        continue;
                    }
                    _iacState = 0;
                    continue;
                }

                if (_iacState == 2)
                {
                    // Every option is refused: DO x gets WONT x and WILL x gets DONT x, while WONT
                    // and DONT get no reply; e.g. bytes 255 253 1 append 255 252 1.
                    if (_verb == Do)
                    {
                        // With a null replies list the refusal is dropped.
                        replies?.AddRange(new byte[] { Iac, Wont, b });
                    }
                    else if (_verb == Will)
                    {
                        replies?.AddRange(new byte[] { Iac, Dont, b });
                    }
                    _iacState = 0;
                    continue;
                }

                if (_iacState == 3)
                {
                    // Subnegotiation bytes are skipped until IAC SE.
                    if (b == Iac)
                    {
                        _iacState = 4;
                    }
                    continue;
                }

                if (_iacState == 4)
                {
                    // SE ends the subnegotiation; any other byte goes back to skipping.
                    _iacState = b == Se ? 0 : 3;
                    continue;
                }

                if (b == Iac)
                {
                    _iacState = 1;
                    continue;
                }

                // CR, LF and NUL each end a line, and empty lines are not emitted, so CRLF yields
                // one line.
                if (b == '\r' || b == '\n' || b == '\0')
                {
                    if (_line.Length > 0)
                    {
                        lines.Add(_line.ToString());
                        _line.Clear();
                    }
                    continue;
                }

                // A '>' is skipped only at line start: ">SET" gives "SET", while "a>b" keeps it.
                if (b == '>' && _line.Length == 0)
                {
                    continue;
                }

                // A line stops growing at 1024 characters; the excess is dropped until the next
                // terminator.
                if (b >= 32 && b < 127 && _line.Length < 1024)
                {
                    _line.Append((char)b);
                }
            }

            // An unterminated tail stays in _line for the next Push.
            return lines;
        }
    }
}
