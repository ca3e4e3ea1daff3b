/*
 * Runs VitrosParser on a temporary report built with Report and checks the samples and results it
 * produces. A single file covers dropped lines, repeated barcodes, the fluid, mode and tray cases,
 * and known and unknown flags.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Model.Models.VitrosModels;
using System;
using System.IO;
using VitrosConsole.Parser;
using Xunit;

namespace VitrosConsole.Tests
{
    public class VitrosParserTests
    {
        private readonly VitrosParser _parser = new VitrosParser(NullLogger<VitrosParser>.Instance);

        [Fact]
        public void Parse_ReadsSamplesAndResults_DroppingLeadingResultsAndRepeatedBarcodes()
        {
            string path = Path.GetTempFileName();
            // A result before any sample and an empty line are both dropped. The second BC1 is
            // dropped, and the CL result after it is dropped with it, since neither BC1 nor BC2
            // gets it.
            File.WriteAllLines(path, new[]
            {
                Report.ResultLine("K", "4.1"),
                "",
                Report.SampleLine("BC1"),
                Report.ResultLine("GLU", "5.5", '>', 'H'),
                Report.ResultLine("NA", "140", '?', '?'),
                Report.SampleLine("BC2", '2', "", '1'),
                Report.SampleLine("BC1", '3'),
                Report.ResultLine("CL", "99"),
                Report.SampleLine("BC3", '3'),
                Report.SampleLine("BC4", '9'),
            });

            var samples = _parser.Parse(path);

            Assert.Equal(new[] { "BC1", "BC2", "BC3", "BC4" }, samples.ConvertAll(s => s.BarCodeNumber.Trim()));
            // Fluid '1' gives Serum, '2' Urine and '3' CSF; '9' matches no case and leaves the
            // default.
            Assert.Equal(new[] { FluidType.Serum, FluidType.Urine, FluidType.CSF, default }, samples.ConvertAll(s => s.Fluid));
            Sample first = samples[0];
            // Columns "143005" and "261213" read as hours, minutes, seconds and year, month, day
            // give 2026-12-13 14:30:05.
            Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 5), first.DateTime);
            // The characters "207" split into quadrant "2" and cup "07".
            Assert.Equal("2", first.Quadrant);
            Assert.Equal("07", first.Cup);
            Assert.Equal("TRAY A", first.TrayName.Trim());
            // An empty tray field becomes "No Tray Name".
            Assert.Equal("No Tray Name", samples[1].TrayName);
            Assert.Equal(Mode.Barcode, first.Mode);
            // Mode '0' gives Barcode and '1' gives Manual.
            Assert.Equal(Mode.Manual, samples[1].Mode);
            Assert.Equal("1.0", first.DilutionFactor.Trim());

            Assert.Equal(2, first.Results.Count);
            Result flagged = first.Results[0];
            Assert.Equal(("GLU", "5.5", "mmol/L"), (flagged.Test, flagged.Value.Trim(), flagged.Unit.Trim()));
            Assert.Equal((">", Result.ErrorTypes[">"]), (flagged.ErrorFlag, flagged.Error));
            Assert.Equal(("H", Result.WarningTypes["H"]), (flagged.WarningFlag, flagged.Warning));
            Result unknown = first.Results[1];
            // Unknown flags are kept as read, but they have no meaning in the tables, so Error and
            // Warning stay null.
            Assert.Equal(("?", null, "?", null), (unknown.ErrorFlag, unknown.Error, unknown.WarningFlag, unknown.Warning));
            Assert.Empty(samples[1].Results);
        }

        [Fact]
        public void Parse_MissingFile_Throws()
        {
            // A random file name under the temporary folder does not exist.
            Assert.Throws<FileNotFoundException>(() => _parser.Parse(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }
    }
}
