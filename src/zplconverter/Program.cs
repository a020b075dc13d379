/*
 * Converts a text file of ZPL labels into image files by having a networked Zebra printer render
 * them. RunOptionsAndReturnExitCode first checks every option and fails fast with an exception. It
 * then cleans the ZPL, optionally expands ^SN serial commands into five copies, connects to the
 * printer and renders each ^XA…^XZ block in turn. Each rendered image passes through ImageMagick
 * for optional trimming, a tiled watermark, optional transparency and an optional background, and
 * is then written to disk; in serialized mode the per-label PNGs are instead stacked vertically
 * into one file. Any exception is logged as an error and yields exit code 1.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NLog;
using NLog.Targets;
using System.Text.RegularExpressions;

namespace zplconverter
{
    using ImageMagick;
    using ImageMagick.Colors;
    using NLog.Config;
    using NLog.Layouts;
    using System.Text;
    using Utils;

    class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs only when parsing succeeds; on bad arguments the parser prints the help itself.
        /// The exit code is the run's result, or 1 for bad arguments (0 for --help and --version).
        /// </summary>
        static int Main(string[] args)
        {
            return Parser.Default.ParseArguments<Options>(args).MapResult(opts => RunOptionsAndReturnExitCode(opts), errs => errs.IsHelp() || errs.IsVersion() ? 0 : 1);
        }

        /// <summary>
        /// Returns 0 on success and 1 after logging the message of any exception. The option checks
        /// and the rendering share one try block, so the first failing check stops the run before
        /// the printer is contacted.
        /// </summary>
        private static int RunOptionsAndReturnExitCode(Options opts)
        {
            // ImageMagick is set up before any MagickImage is built further down.
            MagickNET.Initialize();

            /* NLog configuration */
            LoggingConfiguration config = new LoggingConfiguration();
            ConsoleTarget logconsole = new ConsoleTarget("logconsole") { Layout = " - ${time} - ${level:uppercase=true}: ${message}" };
            // Rules are added for single levels, so only Info and Error messages reach the console
            // by default. Trace is added with --verbose, and Debug, Warn and Fatal are never
            // shown.
            config.AddRuleForOneLevel(LogLevel.Info, logconsole);
            config.AddRuleForOneLevel(LogLevel.Error, logconsole);
            if (opts.Verbose)
            {
                config.AddRuleForOneLevel(LogLevel.Trace, logconsole);
            }
            LogManager.Configuration = config;

            /* Label size */
            Int32 _width = 0;
            Int32 _height = 0;
            Int32 _round = 0;

            /* Save parameters */
            MagickFormat _outputFormat;

            /* Zebra printer */
            ZebraPrinter _zebra;

            /* Running application (default = 0) */
            int appResult = 0;

            #region "Verification of parameters"
            try
            {
                /* Add parameters */
                Logger.Trace("---------------------- PARAMETERS ----------------------------------");

                /* Verification of input-file */
                Logger.Trace("- txt-file: \"" + opts.InputFile + "\"");
                if (!File.Exists(opts.InputFile))
                {
                    throw new Exception("specified file doesn't exists: " + opts.InputFile);
                }

                /* Verification of ip-address */
                Logger.Trace("- ip-address: " + opts.IpAddress);
                if (!IP.IsValid(opts.IpAddress))
                {
                    throw new Exception("not a valid IP address: " + opts.IpAddress);
                }

                /* Determine output-path */
                if (!string.IsNullOrEmpty(opts.OutputPath))
                {
                    Logger.Trace("- output-path: \"" + opts.OutputPath + "\"");
                    if (!Directory.Exists(opts.OutputPath))
                    {
                        throw new Exception("specified folder doesn't exists: \"" + opts.OutputPath + "\".");
                    }
                }
                else
                {
                    // Without --output-path, output files go next to the input file.
                    opts.OutputPath = Path.GetDirectoryName(opts.InputFile);
                    Logger.Trace("- output-path: \"" + opts.OutputPath + "\"");
                }

                /* Ouput format (png by default) */
                if (string.IsNullOrEmpty(opts.OutputFormat))
                {
                    opts.OutputFormat = "png";
                }
                // The switch ignores case, but the unchanged OutputFormat text is reused as the
                // file extension, so "jpeg" writes a .jpeg file in JPG format.
                switch (opts.OutputFormat.ToLower())
                {
                    case "jpg":
                    case "jpeg":
                        _outputFormat = MagickFormat.Jpg;
                        break;
                    case "png":
                        _outputFormat = MagickFormat.Png;
                        break;
                    case "pdf":
                        _outputFormat = MagickFormat.Pdf;
                        break;
                    default:
                        throw new Exception("specified output-format doesn't exists: " + opts.OutputFormat + ". Expected is png, jpg or pdf.");
                }
                Logger.Trace("- output-format: " + opts.OutputFormat);

                /* Determine label size */
                if (!string.IsNullOrEmpty(opts.Size))
                {
                    try
                    {
                        // TryParse leaves 0 for text that is not a number, so only a missing part
                        // throws an IndexOutOfRangeException, which the catch turns into the size
                        // message. For example, "100x50" fails because it has no third part. The
                        // values go to ZplToPngAndLabel as millimetres and rounding.
                        Int32.TryParse(opts.Size.Split('x')[0], out _width);
                        Int32.TryParse(opts.Size.Split('x')[1], out _height);
                        Int32.TryParse(opts.Size.Split('x')[2], out _round);

                        Logger.Trace(string.Format(@"- size: width={0}px, height={1}px, round={2}px", _width, _height, _round));
                    }
                    catch (Exception)
                    {
                        throw new Exception("Unable to determine label size: " + opts.Size + ". Should be [width]x[height]x[rounding].");
                    }
                }
                else
                {
                    Logger.Trace("- size: none");
                }

                /* Timeout to Zebra requests */
                Logger.Trace(string.Format(@"- timeout: {0}ms", opts.TimeOut));

                /* Border size */
                Logger.Trace(opts.Trim == 0 ? "- trim: disable" : string.Format(@"- trim: {0}px", opts.Trim));

                /* Background */
                if (!string.IsNullOrEmpty(opts.Background))
                {
                    Logger.Trace("- background: \"" + opts.Background + "\"");
                    if (!File.Exists(opts.Background))
                    {
                        throw new Exception("specified file doesn't exists: \"" + opts.Background + "\".");
                    }
                }
                else
                {
                    Logger.Trace("- background: none");
                }

                /* Transparency is only supported on png */
                if (_outputFormat != MagickFormat.Png && opts.Transparent)
                {
                    throw new Exception("specified output-format doesn't support transparent background: " + opts.OutputFormat + ". Use png instead.");
                }
                else
                {
                    Logger.Trace("- transparent: " + opts.Transparent.ToString().ToLower());
                }

                /* Serialized */
                Logger.Trace("- serialized: " + opts.Serialized.ToString().ToLower());

                Logger.Trace("--------------------------------------------------------------------");
                #endregion

                #region "Generating the label"
                /* Verification of file content */
                Logger.Trace("Verifying \"" + opts.InputFile + "\" contain valid ZPL code ...");
                // Clean removes line breaks and tabs and then trims, so a file whose first and
                // last commands are ^XA and ^XZ passes even when the code is split over several
                // lines.
                string _zplCode = Utils.ZPLCode.Clean(File.ReadAllText(opts.InputFile, Encoding.UTF8));
                if(!_zplCode.StartsWith(@"^XA") || !_zplCode.EndsWith(@"^XZ"))
                {
                    throw new Exception("Invalid ZPL code in file. Should start with ^XA and end with ^XZ!");
                }
                Logger.Trace("  => Looks good, let's try!");

                if (opts.Serialized)
                {
                    // Serialize repeats the whole cleaned code five times, so each ^XA…^XZ block
                    // becomes five labels in the loop below.
                    _zplCode = Utils.ZPLCode.Serialize(_zplCode);
                }

                /* Connecting to Zebra printer */
                Logger.Trace("Trying to connect to \"" + opts.IpAddress + "\" ...");
                // The constructor loads the printer's web page and throws if it is not a Zebra
                // page, which ends the run here.
                _zebra = new ZebraPrinter(opts.IpAddress, opts.TimeOut);
                Logger.Trace("=> Connected to \"" + _zebra.Name + "\"!");

                /* Rendering labels */
                string[] _labels = Regex.Split(_zplCode, @"\^XZ");
                List<string> _mergeFiles = new List<string>();
                // Counts only non-empty pieces and gives each file name its three-digit suffix, so
                // files are named -001, -002 and so on.
                int _idx = 1;
                foreach (string _label in _labels)
                {
                    if (!string.IsNullOrEmpty(_label))
                    {
                        Logger.Trace(string.Format(@"Rendering label n°{0}: {1}^XZ on Zebra ...", _idx, _label));
                        Image _img = _zebra.ZplToPngAndLabel(_label + "^XZ", _width, _height, _round);
                        Logger.Trace("  => OK");

                        using (MagickImage _image = new MagickImage(ToPng(_img)))
                        {
                            /* Trim image if trim option != false */
                            if (opts.Trim != 0 || !string.IsNullOrEmpty(opts.Background))
                            {
                                Logger.Trace(string.Format(@"Applying trim with {0}px border...", opts.Trim));
                                _image.Trim();
                                // Extent grows each dimension by Trim pixels in total around the
                                // centred content, so --trim 10 adds about 5 white pixels on each
                                // side.
                                _image.Extent(_image.Width + (uint)opts.Trim, _image.Height + (uint)opts.Trim, Gravity.Center, MagickColors.White);
                                Logger.Trace("  => OK");
                            }

                            /* Add watermarking to image */
                            using (var _watermark = new MagickImage(ToPng(Properties.Resources.watermark)))
                            {
                                // The watermark is tiled over a copy the size of the label, and
                                // that copy is laid on top, so the watermark covers the whole
                                // label whatever the watermark's own size.
                                using (var _watermarkBackground = new MagickImage(_image))
                                {
                                    _watermarkBackground.Tile(_watermark, CompositeOperator.Over);
                                    _image.Composite(_watermarkBackground, Gravity.Center, CompositeOperator.Over);
                                }
                            }

                            /* Use transparency or background merge */
                            if (opts.Transparent || !string.IsNullOrEmpty(opts.Background))
                            {
                                Logger.Trace("Applying transparency to image ...");
                                // Near-white pixels from WhiteSmoke up to White become
                                // transparent, and then pure white at the maximum quantum value is
                                // made transparent as well.
                                _image.TransparentChroma(MagickColors.WhiteSmoke, MagickColors.White);
                                _image.BackgroundColor = ColorMono.White.ToMagickColor();
                                _image.TransparentChroma(new ColorRGB(Quantum.Max, Quantum.Max, Quantum.Max).ToMagickColor(), new ColorRGB(Quantum.Max, Quantum.Max, Quantum.Max).ToMagickColor());
                                Logger.Trace("  => OK");
                            }

                            /* Use Background */
                            if (!string.IsNullOrEmpty(opts.Background))
                            {
                                Logger.Trace("Applying background image ...");
                                using (var _background = new MagickImage(opts.Background))
                                {
                                    // The label is centred on a transparent canvas the size of the
                                    // background, and DstOver draws the background underneath it,
                                    // so the result takes the background's size.
                                    _image.Extent(_background.Width, _background.Height, Gravity.Center, MagickColors.Transparent);
                                    _image.Composite(_background, Gravity.Center, CompositeOperator.DstOver);
                                }
                                Logger.Trace("  => OK");
                            }

                            /* Set high quality on file */
                            _image.Quality = 100;

                            /* Write image to file */
                            string _outputFile = Path.Combine(opts.OutputPath, Path.GetFileNameWithoutExtension(opts.InputFile) + "-" + _idx.ToString().PadLeft(3, '0') + "." + opts.OutputFormat);
                            if (opts.Serialized)
                            {
                                // Serialized labels are written as PNG whatever the chosen format;
                                // they are merged below and then deleted.
                                _image.Write(_outputFile, MagickFormat.Png);
                                _mergeFiles.Add(_outputFile);
                            }
                            else
                            {
                                Logger.Trace("Save to disk ...");
                                _image.Write(_outputFile, _outputFormat);
                                Logger.Info("  => \"" + _outputFile + "\".");
                            }
                        }
                        // The GDI+ image is no longer needed once its PNG bytes have been loaded
                        // into the MagickImage.
                        _img.Dispose();

                        _idx++;
                    }
                }

                /* Merge file */
                if (opts.Serialized)
                {
                    Logger.Trace("Merge serialized labels and save to disk ...");
                    using (MagickImageCollection _imagesCollection = new MagickImageCollection())
                    {
                        foreach (string file in _mergeFiles)
                        {
                            _imagesCollection.Add(file);
                        }

                        // Labels are stacked top to bottom in rendering order into one file with
                        // no numeric suffix, for example labels.png.
                        using (IMagickImage _output = _imagesCollection.AppendVertically())
                        {
                            string _outputFile = Path.Combine(opts.OutputPath, Path.GetFileNameWithoutExtension(opts.InputFile) + "." + opts.OutputFormat);
                            _output.Write(_outputFile, _outputFormat);
                            Logger.Info("  => \"" + _outputFile + "\".");
                        }
                    }

                    // The intermediate files are deleted only after the merged file is written; an
                    // earlier exception leaves them on disk.
                    foreach (string file in _mergeFiles)
                    {
                        File.Delete(file);
                    }
                }
                #endregion  
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                appResult = 1;
            }

            return appResult;
        }

        /// <summary>
        /// Encodes a GDI+ image as PNG bytes so that ImageMagick can read it; used both for the
        /// printer's output and for the watermark resource.
        /// </summary>
        private static byte[] ToPng(Image image)
        {
            using (MemoryStream _stream = new MemoryStream())
            {
                image.Save(_stream, System.Drawing.Imaging.ImageFormat.Png);
                return _stream.ToArray();
            }
        }
    }
}
