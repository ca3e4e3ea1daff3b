/*
 * Runs the built program as a child process in a new temporary folder, which is also its working
 * directory. The tests then drive it from outside: they drop report files into its watched folder,
 * write to the serial line and send keys to its standard input. Each check polls the process
 * output, an HTTPS endpoint on localhost:44377 or the SQLite file through WaitFor, so the steps
 * never rely on fixed timings. StartProgram must run in order: it writes the settings, then starts
 * socat and waits for the port link, and only then starts the program. Dispose kills every process
 * that was started.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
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
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Climbs from the test output folder to the first parent that holds a Model folder.
        /// </summary>
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        // bin/<Configuration>/net10.0, the same for every project of the build.
        private static readonly string OutputPath = Path.GetRelativePath(Path.Combine(Root, "tests", "VitrosConsole.Tests"), AppContext.BaseDirectory);
        private static readonly string ProgramDll = Path.Combine(Root, "VitrosConsole", OutputPath, "VitrosConsole.dll");
        /// <summary>
        /// Holds appsettings.json, the watched in folder, the database and the pty links for one
        /// test.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Also holds the socat process, so Dispose ends it together with the programs.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        [Fact]
        public void NewReport_IsSavedAndPosted_AnalyzerLinesAreAppended_AndQQuits()
        {
            // "Now listening" comes from ASP.NET Core's startup log, so the API accepts posts
            // before any report is dropped.
            var (_, apiOutput) = Start(Path.Combine(Root, "stubs", "HospitalApi", OutputPath, "HospitalApi.dll"));
            var (program, programOutput) = StartProgram();
            WaitFor(() => apiOutput().Contains("Now listening") && programOutput().Contains("Press 'q'"));
            // A full collection, which a GCHeapCollect session asks for, must leave the watcher on.
            using (new DiagnosticsClient(program.Id).StartEventPipeSession(
                new EventPipeProvider("Microsoft-Windows-DotNETRuntime", EventLevel.Informational, 0x800000), false))
            {
                // Keeps the session open for a second so that the requested collection takes place
                // while the program is running.
                Thread.Sleep(1000);
            }

            // A report that fails to parse leaves the service running.
            File.WriteAllText(Path.Combine(dir, "bad.txt"), "0000a\n");
            // Writing the file outside the in folder and then moving it in makes it appear
            // complete in one step.
            File.Move(Path.Combine(dir, "bad.txt"), Path.Combine(dir, "in", "bad.txt"));
            // The analyzer creates the report and then writes it.
            string report = Path.Combine(dir, "report.txt");
            // The report is created empty, moved in while still open, and only then filled, so the
            // program must wait until the writer closes instead of parsing an empty file.
            using (var writer = new StreamWriter(File.Create(report)))
            {
                File.Move(report, Path.Combine(dir, "in", "report.txt"));
                // Lines are written only after the program has logged the file name, so it sees
                // the file while it is still being written.
                WaitFor(() => programOutput().Contains("report.txt"));
                foreach (string line in new[]
                {
                    Report.SampleLine("BC1"), Report.ResultLine("GLU", "5.5"), Report.ResultLine("NA", "140"),
                    Report.SampleLine("BC2"), Report.ResultLine("K", "4.1"),
                })
                {
                    writer.WriteLine(line);
                }
            }

            WaitFor(() => apiOutput().Contains("Sample BC2"));
            // Both samples arrive in a single post.
            Assert.Contains("MachineCode V250: 2 samples", apiOutput());
            Assert.Contains("Sample BC1: 2 results", apiOutput());
            // With Pooling=false, disposing the connection closes the database file instead of
            // keeping it in the pool.
            using var connection = new SqliteConnection($"Data Source={dir}/vitros.db;Pooling=false");
            connection.Open();
            // Report pads the barcode to 15 characters, and the padding is stored, so BC1 with two
            // results reads "BC1" plus 12 spaces, then ":2".
            using var command = new SqliteCommand("SELECT s.BarCodeNumber || ':' || COUNT(r.Id) FROM Samples s JOIN Results r ON r.SampleId = s.Id GROUP BY s.Id ORDER BY s.BarCodeNumber", connection);
            using var reader = command.ExecuteReader();
            Assert.True(reader.Read() && reader.GetString(0) == "BC1            :2");
            Assert.True(reader.Read() && reader.GetString(0) == "BC2            :1");

            // Both lines of one burst reach the daily file.
            File.WriteAllText(Path.Combine(dir, "analyzer"), "ANALYZER LINE 1\nANALYZER LINE 2\n");
            // The bytes written to the analyzer end of the socat pair arrive on the port end that
            // the program opened, and are appended to a file named after today's date, for example
            // 2026-12-13.
            string dailyFile = Path.Combine(dir, "in", DateTime.Now.ToString("yyyy-MM-dd"));
            WaitFor(() => File.Exists(dailyFile) && File.ReadAllText(dailyFile).Contains("ANALYZER LINE 2"));

            program.StandardInput.WriteLine("q");
            // "q" must end the process within 30 seconds.
            Assert.True(program.WaitForExit(30000));
        }

        [Fact]
        public void WithoutConsoleInput_WaitsIdle_AndLogsAnApiError()
        {
            // Takes the program's API address and answers 500 to every post, so the error path is
            // tested.
            using var api = WebApplication.Create();
            api.MapPost("/Vitros/ReceiveSample", () => Results.StatusCode(500));
            api.Urls.Add("https://localhost:44377");
            api.Start();
            var (program, output) = StartProgram();
            // Closing standard input gives the program end of input instead of a key.
            program.StandardInput.Close();
            WaitFor(() => output().Contains("Press 'q'"));

            File.WriteAllLines(Path.Combine(dir, "report.txt"), new[] { Report.SampleLine("BC1"), Report.ResultLine("GLU", "5.5") });
            File.Move(Path.Combine(dir, "report.txt"), Path.Combine(dir, "in", "report.txt"));
            WaitFor(() => output().Contains("The API answered 500"));

            TimeSpan cpu = program.TotalProcessorTime;
            Thread.Sleep(2000);
            // Less than one second of CPU time in two seconds shows that the program waits rather
            // than looping on the closed input.
            Assert.True(program.TotalProcessorTime - cpu < TimeSpan.FromSeconds(1));
            Assert.False(program.HasExited);
        }

        [Fact]
        public void Start_WithoutAppSettings_ReportsInitializationFailure()
        {
            // Started directly, without StartProgram, so the folder has no appsettings.json and
            // there is no serial link.
            var (program, output) = Start(ProgramDll);
            Assert.True(program.WaitForExit(30000));
            // Waits for the end of the redirected output too.
            program.WaitForExit();
            Assert.Contains("Failure during Application Initialization", output());
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        // Writes the settings into the test's folder, starts socat for the serial line and then
        // the program.
        private (Process, Func<string>) StartProgram()
        {
            // With $$, single braces are literal JSON and only {{dir}} is filled in. The serial
            // port name points at the socat link.
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), $$"""
                { "FolderPath": "{{dir}}/in/", "ConnectionStrings": { "Sqlite": "Data Source={{dir}}/vitros.db" },
                  "SerialPort": { "PortName": "{{dir}}/port", "BaudRate": 9600, "DataBits": 8, "StopBits": 1, "Parity": "None", "FlowControl": "None" } }
                """);
            // socat creates two linked pseudo-terminals with symlinks named analyzer and port, and
            // what is written to one can be read from the other.
            processes.Add(Process.Start("socat", $"pty,raw,echo=0,link={dir}/analyzer pty,raw,echo=0,link={dir}/port"));
            // The program opens the port at startup, so the link must exist first.
            WaitFor(() => File.Exists(Path.Combine(dir, "port")));
            return Start(ProgramDll);
        }

        private (Process, Func<string>) Start(string dll)
        {
            var output = new StringBuilder();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", dll)
                {
                    WorkingDirectory = dir,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                },
            };
            // Output lines arrive on another thread, so both the append and the snapshot lock the
            // builder.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            processes.Add(process);
            // Reading starts only after Start, and from then on lines collect into the builder.
            process.BeginOutputReadLine();
            // Returns a function that gives the output collected so far each time it is called.
            return (process, () => { lock (output) return output.ToString(); });
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 600 times at 100 ms, about 60 seconds, and then asserts so that a
            // timeout fails the test.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static string FindRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "Model")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }
}
