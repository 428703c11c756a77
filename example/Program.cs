using System;
using System.Collections.Generic;
using System.IO;
using AI.Common;

namespace AI.DiagSystem.Example
{
    /// <summary>
    /// Diagnoses the binary PPM (P6) or PGM (P5) images named on the command line with
    /// AIDiagSystem and prints, per image, the organs and the objects found in them.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: AI.DiagSystem.Example [--models <folder>] [--work <EnumInferWorkName>] [--scanpart <EnumScanParts>] [--performance <EnumPerformance>] [--cropped] [--seg] [--desc] <image.ppm|image.pgm>...";

        public static int Main(string[] args)
        {
            #region Options

            string models = "";
            var work = EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO;
            var scanPart = EnumScanParts.NotSpecified;
            var performance = EnumPerformance.Low;
            bool cropped = false, seg = false, desc = false, ok = true;
            var files = new List<string>();
            for (int i = 0; i < args.Length && ok; i++)
            {
                string arg = args[i];
                bool hasValue = i + 1 < args.Length;
                if (arg == "--cropped") cropped = true;
                else if (arg == "--seg") seg = true;
                else if (arg == "--desc") desc = true;
                else if (arg == "--models" && hasValue) models = args[++i];
                else if (arg == "--work" && hasValue) ok = TryParse(args[++i], out work);
                else if (arg == "--scanpart" && hasValue) ok = TryParse(args[++i], out scanPart);
                else if (arg == "--performance" && hasValue) ok = TryParse(args[++i], out performance);
                else if (arg.StartsWith("-")) ok = false;
                else files.Add(arg);
            }
            if (!ok || files.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The engine would quietly fall back to its own Networks folder for a missing one.
            if (models != "" && !Directory.Exists(models))
            {
                Console.Error.WriteLine($"no such model folder: {models}");
                return 2;
            }

            #endregion

            var images = new List<RawImage>();
            foreach (string file in files)
            {
                try
                {
                    images.Add(ReadPnm(file));
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"{file}: {ex.Message}");
                    return 1;
                }
            }

            AIDiagSystem engine;
            try
            {
                engine = new AIDiagSystem(performance, models, work, cropped, seg, desc, scanPart);
            }
            catch (Exception ex)
            {
                // The engine refuses to start, e.g. for a work it has no chain for or a missing model file.
                Console.Error.WriteLine($"the engine did not start: {ex.Message}");
                return 1;
            }
            engine.NotifyError += (sender, e) => Console.Error.WriteLine($"error: {e.GetException().Message}");
            try
            {
                // Several images go as one batch, keyed by their index in the list.
                var results = images.Count == 1
                    ? new Dictionary<int, AIDiagResultPerImg> { { 0, engine.EvaluateOneImage(images[0]) } }
                    : engine.EvaluateBatchOfImages(images);
                for (int i = 0; i < images.Count; i++)
                {
                    results.TryGetValue(i, out AIDiagResultPerImg result);
                    Print(Path.GetFileName(files[i]), result);
                }
            }
            finally
            {
                engine.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Parses a defined member of an enum by name (case-insensitive); numbers are refused.
        /// </summary>
        private static bool TryParse<T>(string text, out T value) where T : struct, Enum
        {
            value = default;
            return text.Length > 0 && char.IsLetter(text[0]) && Enum.TryParse(text, true, out value) && Enum.IsDefined(value);
        }

        #region Output

        /// <summary>
        /// Prints one image's result: its score, then each organ and the objects found in it.
        /// </summary>
        private static void Print(string name, AIDiagResultPerImg result)
        {
            if (result == null)
            {
                Console.WriteLine($"{name}: no result");
                return;
            }
            Console.WriteLine(FormattableString.Invariant($"{name}: PriorityScore {result.PriorityScore:0.00}"));
            foreach (AIDiagResultPerOrgan organ in result.DiagResultsForEachOrgan)
            {
                Console.WriteLine($"  {organ.Organ} {organ.OrganBoundBox}");
                foreach (DetectedObject obj in organ.DetectedObjects ?? new DetectedObject[0])
                {
                    Console.WriteLine(FormattableString.Invariant($"    label {obj.Label}, confidence {obj.Confidence:0.00}, box {obj.BoundingBox}"));
                    foreach (IDescription description in obj.Descriptions)
                    {
                        Console.WriteLine($"      {description}");
                    }
                }
            }
        }

        #endregion

        #region PNM reading

        /// <summary>
        /// Reads a binary 8-bit PPM (P6) or PGM (P5, gray expanded to RGB) into an Rgb RawImage.
        /// </summary>
        private static RawImage ReadPnm(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            if (data.Length < 2 || data[0] != 'P' || (data[1] != '5' && data[1] != '6'))
            {
                throw new InvalidDataException("not a binary PPM (P6) or PGM (P5)");
            }
            int pos = 2, channels = data[1] == '6' ? 3 : 1;
            int width = HeaderNumber(data, ref pos), height = HeaderNumber(data, ref pos), maxValue = HeaderNumber(data, ref pos);
            pos++; // the single whitespace byte between the header and the pixels
            if (width < 1 || height < 1 || maxValue < 1 || maxValue > 255 || data.Length - pos < (long)width * height * channels || (long)width * height * 3 > int.MaxValue)
            {
                throw new InvalidDataException("not an 8-bit image, or its pixels are cut short");
            }
            var rgb = new byte[width * height * 3];
            for (int i = 0; i < rgb.Length; i++)
            {
                rgb[i] = data[pos + (channels == 3 ? i : i / 3)];
            }
            return new RawImage(rgb, width, height, EnumColorType.Rgb);
        }

        /// <summary>
        /// The next number of the header, skipping whitespace and # comments (to the end of their line).
        /// </summary>
        private static int HeaderNumber(byte[] data, ref int pos)
        {
            while (pos < data.Length && (data[pos] == '#' || char.IsWhiteSpace((char)data[pos])))
            {
                int end = data[pos] == '#' ? Array.IndexOf(data, (byte)'\n', pos) : pos + 1;
                pos = end < 0 ? data.Length : end;
            }
            int start = pos, value = 0;
            while (pos < data.Length && pos - start < 6 && char.IsDigit((char)data[pos]))
            {
                value = value * 10 + (data[pos++] - '0');
            }
            if (pos == start || (pos < data.Length && char.IsDigit((char)data[pos])))
            {
                throw new InvalidDataException("bad PNM header");
            }
            return value;
        }

        #endregion
    }
}
