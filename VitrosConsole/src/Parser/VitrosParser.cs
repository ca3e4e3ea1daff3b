/*
 * Turns a fixed-width report text file into samples with their test results. Parse reads every
 * line, builds samples from lines marked "a" at column 4, and attaches each later "f" line's
 * result to the most recent sample. It then keeps only the first sample for each barcode.
 */
using Microsoft.Extensions.Logging;
using Model.Models.VitrosModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VitrosConsole.Parser
{
    public class VitrosParser
    {
        private readonly ILogger _logger;

        public VitrosParser(ILogger<VitrosParser> logger)
        {
            _logger = logger;
        }

        public List<Sample> Parse(string filePath)
        {
            var fileLines = ReadDataFromFile(filePath);
            var data = GetSampleData(fileLines);
            data = RemoveDuplicateSamples(data);

            return data;
        }

        List<Sample> GetSampleData(IEnumerable<string> reportDataLines)
        {
            var result = new List<Sample>();
            // This starting sample is never added to the result, so any "f" lines that come before
            // the first "a" line are dropped.
            Sample currentSample = new Sample();
            // Lines too short to hold the line type at column 4 are skipped; every other line is
            // read by fixed column positions.
            foreach (var line in reportDataLines.Where(l => l.Length > 4))
            {
                //Sample line:
                if (line.Substring(4, 1) == "a")
                {
                    currentSample = new Sample();
                    // The date is taken from columns 23–28 as yyMMdd, and the time from columns
                    // 17–22 as HHmmss. For example, "240315" with "143005" gives 15 March 2024 at
                    // 14:30:05. A malformed date or time throws and stops the whole parse.
                    var date = line.Substring(23, 6);
                    currentSample.DateTime = DateTime.ParseExact(date, "yyMMdd", CultureInfo.InvariantCulture);
                    var time = line.Substring(17, 6);
                    currentSample.DateTime += TimeSpan.FromHours(Convert.ToInt32(time.Substring(0, 2)));
                    currentSample.DateTime += TimeSpan.FromMinutes(Convert.ToInt32(time.Substring(2, 2)));
                    currentSample.DateTime += TimeSpan.FromSeconds(Convert.ToInt32(time.Substring(4, 2)));
                    // Any code other than 1, 2 or 3 leaves Fluid at its default value.
                    switch (line.Substring(44, 1))
                    {
                        case "1":
                            currentSample.Fluid = FluidType.Serum;
                            break;
                        case "2":
                            currentSample.Fluid = FluidType.Urine;
                            break;
                        case "3":
                            currentSample.Fluid = FluidType.CSF;
                            break;
                    }

                    currentSample.Quadrant = line.Substring(45, 1);
                    currentSample.Cup = line.Substring(46, 2);
                    // A tray name made only of blanks becomes "No Tray Name"; any other name is
                    // kept with its padding.
                    currentSample.TrayName = line.Substring(48, 15).All(c => Char.IsWhiteSpace(c)) ? "No Tray Name" : line.Substring(48, 15);
                    currentSample.StatFlag = line.Substring(63, 1);
                    currentSample.ControlFlag = line.Substring(64, 1);
                    // Every character except "0" maps to Manual.
                    currentSample.Mode = line.Substring(65, 1) == "0" ? Mode.Barcode : Mode.Manual;
                    currentSample.DilutionFactor = line.Substring(66, 7);
                    currentSample.BarCodeNumber = line.Substring(29, 15);
                    // The sample is added before its result lines are read; later "f" lines change
                    // this same object through currentSample.
                    result.Add(currentSample);
                }
                //Results lines:
                if (line.Substring(4, 1) == "f")
                {
                    // Only Test is trimmed; Value, Unit and the flags keep their fixed-width
                    // padding.
                    var newResult = new Result
                    {
                        Test = line.Substring(5, 4).Trim(),
                        Value = line.Substring(9, 8),
                        Unit = line.Substring(17, 7),
                        ErrorFlag = line.Substring(25, 1),
                        Error = Result.ErrorTypes.FirstOrDefault(e => e.Key == line.Substring(25, 1)).Value,
                        WarningFlag = line.Substring(26, 1),
                        Warning = Result.WarningTypes.FirstOrDefault(w => w.Key == line.Substring(26, 1)).Value
                    };

                    currentSample.Results.Add(newResult);
                }
            }

            return result;
        }

        List<Sample> RemoveDuplicateSamples(IEnumerable<Sample> data)
        {
            // Barcodes are compared as raw 15-character strings, padding included. GroupBy keeps
            // groups in the order their keys first appear, so the earliest sample in the file
            // wins, and later duplicates are dropped together with their results.
            var distinctSamples = data.GroupBy(s => s.BarCodeNumber).Select(g => g.FirstOrDefault()).ToList();

            return distinctSamples;
        }

        List<string> ReadDataFromFile(string fileName)
        {
            try
            {
                List<string> fileLines = new List<string>();
                string line;
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var freader = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader file = new StreamReader(freader);
                    while ((line = file.ReadLine()) != null)
                    {
                        fileLines.Add(line);
                    }
                    file.Close();
                }

                return fileLines;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                // The error is logged and then rethrown with its stack trace, so Parse fails for
                // the caller.
                throw;
            }
        }
    }
}
