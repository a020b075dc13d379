/*
 * Prepares ZPL text for the printer. Clean flattens the code onto one line and rewrites '~', and
 * Serialize expands ^SN serial-number commands into five copies of the code with counting ^FD
 * values. Serialized holds one distinct ^SN command found in the text, with its start, step and
 * zero-padding width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace zplconverter.Utils
{

    class Serialized
    {
        public string Value { get; set; }
        public Int32 From { get; set; }
        public Int32 Step { get; set; }
        public Int32 Padding { get; set; }
    }

    class ZPLCode
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static string Clean(string code)
        {
            StringBuilder _builder = new StringBuilder(code);
            _builder.Replace("\r", string.Empty);
            _builder.Replace("\n", string.Empty);
            _builder.Replace("\t", string.Empty);
            _builder.Replace("\f", string.Empty);
            // '~' is stored here as %7E, and ZebraPrinter turns it back before the form post.
            _builder.Replace("~", "%7E");
            return _builder.ToString().Trim();
        }

        public static string Serialize(string code)
        {
            try
            {
                StringBuilder _builder = new StringBuilder();

                List<Serialized> _serialized = new List<Serialized>();
                // Captures the start, the step and an optional Y/N flag; for example, ^SN5,-1,N
                // has start 5 and step -1. Numbers of up to 15 digits match, but int.Parse throws
                // above the Int32 range, and the catch below rewraps that error.
                Regex rgx = new Regex(@"\^SN(-?\d{1,15}),(-?\d{1,15}),?(Y|N)?", RegexOptions.IgnoreCase);
                for (Match _match = rgx.Match(code); _match.Success; _match = _match.NextMatch())
                {
                    Serialized _ser = new Serialized
                    {
                        Value = _match.Value,
                        From = int.Parse(_match.Groups[1].Value),
                        Step = int.Parse(_match.Groups[2].Value),
                    };

                    // Case-sensitive: "y" matches the pattern but gives no padding. The width
                    // counts the start's digits without its '-' sign, so ^SN007,1,Y gives 007, 008
                    // and so on, and ^SN-02,1,Y gives -02, -01, 00 and so on.
                    if (_match.Groups[3].Value == "Y")
                    {
                        _ser.Padding = _match.Groups[1].Value.TrimStart('-').Length;
                    }

                    // The same command text written twice is recorded once, because one Replace
                    // already changes every occurrence.
                    if (!_serialized.Exists(i => i.Value.Equals(_ser.Value, StringComparison.Ordinal)))
                    {
                        _serialized.Add(_ser);
                        Logger.Trace("Serialized: " + _ser.Value + " found.");
                    }
                }

                if (_serialized.Count > 0)
                {
                    /* On trie par longueur de valeur descendantes, pour réduire la confusion sur des variables proches */
                    _serialized = _serialized.OrderByDescending(x => x.Value.Length).ToList();

                    /* on genère 5 étiquettes du fichier en cours */
                    for (int i = 0; i <= 4; i++)
                    {
                        Logger.Trace(string.Format(@"- Serialized: generated label {0} of 5 ...", i + 1));
                        // Each pass appends a fresh copy and then replaces across the whole
                        // builder. Earlier copies are already rewritten, so only the new copy
                        // changes; with ^SN001,1,Y the five copies get ^FD001 through ^FD005.
                        _builder.Append(code);
                        // Because longer commands are replaced first, when ^SN1,1 and ^SN1,1,Y are
                        // both present, ^SN1,1 cannot replace part of the longer command and leave
                        // ",Y" behind.
                        foreach (Serialized _serial in _serialized)
                        {
                            Logger.Trace("  => replace " + _serial.Value + " to ^FD" + (_serial.From + (i * _serial.Step)).ToString("D" + _serial.Padding) + ".");
                            // Copy i gets From + i × Step, formatted with Padding digits; a
                            // Padding of 0 means no zero-filling.
                            _builder.Replace(_serial.Value, "^FD" + (_serial.From + (i * _serial.Step)).ToString("D" + _serial.Padding));
                        }
                    }
                }
                else
                {
                    throw new Exception("no ^SN command found on txt-file!");
                }

                return _builder.ToString();
            }
            catch (Exception ex)
            {
                // Any failure, including the case where no ^SN is found, is rethrown as a plain
                // Exception with this prefix, which Program logs.
                throw new Exception("We got a serialization problem .... " + ex.Message);
            }
        }
    }
}
