using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace VitrosConsole.Tests
{
    /// <summary>
    /// Runs the build output of VitrosConsole as a process, beside the hospital API stand-in and a
    /// socat pseudo-terminal pair that stands in for the analyzer's serial line.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        // bin/<Configuration>/net10.0, the same for every project of the build.
        private static readonly string OutputPath = Path.GetRelativePath(Path.Combine(Root, "tests", "VitrosConsole.Tests"), AppContext.BaseDirectory);
        private static readonly string ProgramDll = Path.Combine(Root, "002_VitrosConsole", OutputPath, "VitrosConsole.dll");

        [Fact]
        public void NewReport_IsSavedAndPosted_AnalyzerLineIsAppended_AndQQuits()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), $$"""
                { "FolderPath": "{{dir}}/in/", "ConnectionStrings": { "Sqlite": "Data Source={{dir}}/vitros.db" },
                  "SerialPort": { "PortName": "{{dir}}/port", "BaudRate": 9600, "DataBits": 8, "StopBits": 1, "Parity": "None" } }
                """);
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/analyzer pty,raw,echo=0,link={dir}/port");
            WaitFor(() => File.Exists(Path.Combine(dir, "port")));
            var (api, apiOutput) = Start(Path.Combine(Root, "stubs", "HospitalApi", OutputPath, "HospitalApi.dll"), dir);
            var (program, programOutput) = Start(ProgramDll, dir);
            try
            {
                WaitFor(() => apiOutput().Contains("Now listening") && programOutput().Contains("Press 'q'"));
                string report = Path.Combine(dir, "report.txt");
                File.WriteAllLines(report, new[]
                {
                    Report.SampleLine("BC1"), Report.ResultLine("GLU", "5.5"), Report.ResultLine("NA", "140"),
                    Report.SampleLine("BC2"), Report.ResultLine("K", "4.1"),
                });
                File.Move(report, Path.Combine(dir, "in", "report.txt"));

                WaitFor(() => apiOutput().Contains("Sample BC2"));
                Assert.Contains("MachineCode V250: 2 samples", apiOutput());
                Assert.Contains("Sample BC1: 2 results", apiOutput());
                using var connection = new SqliteConnection($"Data Source={dir}/vitros.db;Pooling=false");
                connection.Open();
                using var command = new SqliteCommand("SELECT s.BarCodeNumber || ':' || COUNT(r.Id) FROM Samples s JOIN Results r ON r.SampleId = s.Id GROUP BY s.Id ORDER BY s.BarCodeNumber", connection);
                using var reader = command.ExecuteReader();
                Assert.True(reader.Read() && reader.GetString(0) == "BC1            :2");
                Assert.True(reader.Read() && reader.GetString(0) == "BC2            :1");

                File.WriteAllText(Path.Combine(dir, "analyzer"), "ANALYZER LINE 1\n");
                string dailyFile = Path.Combine(dir, "in", DateTime.Now.ToString("yyyy-MM-dd"));
                WaitFor(() => File.Exists(dailyFile) && File.ReadAllText(dailyFile).Contains("ANALYZER LINE 1"));

                program.StandardInput.WriteLine("q");
                Assert.True(program.WaitForExit(30000));
            }
            finally
            {
                program.Kill();
                api.Kill();
                socat.Kill();
            }
        }

        [Fact]
        public void Start_WithoutAppSettings_ReportsInitializationFailure()
        {
            var (program, output) = Start(ProgramDll, Directory.CreateTempSubdirectory().FullName);
            Assert.True(program.WaitForExit(30000));
            // Waits for the end of the redirected output too.
            program.WaitForExit();
            Assert.Contains("Failure during Application Initialization", output());
        }

        private static (Process, Func<string>) Start(string dll, string workingDirectory)
        {
            var output = new StringBuilder();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", dll)
                {
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                },
            };
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return (process, () => { lock (output) return output.ToString(); });
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static string FindRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "001_Model")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }
}
