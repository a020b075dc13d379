/*
 * Declares the command-line arguments that CommandLineParser fills in: two required positional
 * values (the input file and the printer address), then named options. Program checks these option
 * strings and turns them into a label size, an output format and image effects.
 */
using CommandLine;

namespace zplconverter
{
    class Options
    {
        [Value(0, MetaName = "txt-file", HelpText = "Input file to be processed (UTF-8 encoded).", Required = true)]
        public string InputFile { get; set; }

        [Value(1, MetaName = "ip-address", HelpText = "IP address of Zebra printer (IPv4).", Required = true)]
        public string IpAddress { get; set; }

        [Option('o', "output-path", Required = false, HelpText = "(Default: Path of txt-file) Path for output file).")]
        public string OutputPath { get; set; }

        [Option('f', "output-format", Required = false, HelpText = "(Default: png) Output format (png, jpg or pdf).")]
        public string OutputFormat { get; set; }

        /// <summary>
        /// Program splits this on 'x'. For example, 100x50x2 gives width 100 mm, height 50 mm and
        /// rounding 2, and a part that is not a number becomes 0.
        /// </summary>
        [Option('s', "size", Required = false, HelpText = "(Default: none) Size of the label [width(mm)]x[height(mm)]x[rounding(dot)].")]
        public string Size { get; set; }

        /// <summary>
        /// Used only for loading the printer's home page; form posts keep HttpHelper's fixed
        /// timeout.
        /// </summary>
        [Option('i', "timeout", Required = false, Default = 5000, HelpText = "Timeout of request to Zebra Printer (ms).")]
        public int TimeOut { get; set; }

        /// <summary>
        /// Zero, the default, turns trimming off unless a background is given.
        /// </summary>
        [Option('t', "trim", Required = false, HelpText = "(Default: false) Trim image and keep X pixels border.")]
        public int Trim { get; set; }

        [Option('b', "background", Required = false, HelpText = "(Default: no background) Set image as background.")]
        public string Background { get; set; }

        [Option("transparent", Default = false, HelpText = "Use transparent background on png.")]
        public bool Transparent { get; set; }

        [Option("serialized", Default = false, HelpText = "Generated 5 labels if txt-file contain ^SN command.")]
        public bool Serialized { get; set; }

        [Option(Default = false, HelpText = "Prints all messages to standard output.")]
        public bool Verbose { get; set; }
    }
}
