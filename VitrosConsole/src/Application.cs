using EFCore.BulkExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Model.Models.VitrosModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using VitrosConsole.FolderWatcher;
using VitrosConsole.Parser;
using VitrosConsole.Persistence;
using VitrosConsole.Port;

namespace VitrosConsole
{
    /// <summary>
    /// Watches the configured folder and forwards every sample parsed from each newly created file
    /// to the hospital system's web API.
    /// </summary>
    public class Application
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly FolderWatcherService _folderWatcherService;
        private readonly VitrosParser _vitrosParser;
        private readonly PersistenceService _persistenceService;
        private readonly SerialPortListener _serialPortListener;
        // Held here, because a watcher that nothing references is collected and stops raising
        // events.
        private FileSystemWatcher _fileWatcher;

        public Application(
            ILogger<Application> logger,
            IConfiguration configuration,
            FolderWatcherService folderWatcherService,
            VitrosParser vitrosParser,
            PersistenceService persistenceService,
            SerialPortListener serialPortListener)
        {
            _logger = logger;
            _configuration = configuration;
            _folderWatcherService = folderWatcherService;
            _vitrosParser = vitrosParser;
            _persistenceService = persistenceService;
            _serialPortListener = serialPortListener;
        }

        /// <summary>
        /// Subscribes to the watcher, opens the analyzer's serial port and returns at once. Files and
        /// analyzer lines are handled later on watcher and serial port event threads.
        /// </summary>
        public void Start()
        {
            string folderPath = _configuration.GetSection("FolderPath").Value;
            _fileWatcher = _folderWatcherService.GetFolderWatcher(folderPath);

            // Only Created events are handled. The handler waits until the writer has closed the
            // file, and later writes to an existing file are never picked up.
            _fileWatcher.Created += OnVitrosFileAdded;

            SerialPort serialPort = _serialPortListener.GetSerialPort();
            serialPort.DataReceived += OnDataReceived;
            serialPort.Open();
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;
            // ReadLine blocks until a newline arrives, so each call forwards exactly one analyzer
            // line. Lines that came in the same burst are read too, as no event follows for bytes
            // already buffered.
            while (port.BytesToRead > 0)
            {
                string data = port.ReadLine();
                Console.WriteLine($"Data: {data}");
                WriteToFile(data);
            }
        }

        private void WriteToFile(string data)
        {
            string folderPath = _configuration.GetSection("FolderPath").Value;
            // The file name is today's date as yyyy-MM-dd appended directly to FolderPath, so
            // FolderPath needs a trailing separator.
            string dailyFilePath = folderPath + DateTime.Now.ToString("yyyy-MM-dd");
            using FileStream fileStream = new FileStream(dailyFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using StreamWriter streamWriter = new StreamWriter(fileStream);
            streamWriter.WriteLine(data);
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions would not reach Start or
        /// Main and would end the process, so they are logged here.
        /// </summary>
        private async void OnVitrosFileAdded(object sender, FileSystemEventArgs e)
        {
            string filePath = e.FullPath;
            try
            {
                _logger.LogInformation("Detected new file. " + filePath);
                // The analyzer creates the file and then writes it, so parsing waits until the
                // file can be opened alone, that is, until the writer has closed it.
                while (true)
                {
                    try
                    {
                        using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                            break;
                    }
                    catch (IOException) when (File.Exists(filePath))
                    {
                        Thread.Sleep(500);
                    }
                }
                // Find all samples
                List<Sample> samples = _vitrosParser.Parse(filePath);

                // Tells the API which analyzer these samples came from.
                string machineCode = "V250";
                string jsonContent = JsonSerializer.Serialize(samples);
                
                using HttpClient httpClient = new HttpClient();
                string elrifenApiUrl = $"https://localhost:44377/Vitros/ReceiveSample?MachineCode={machineCode}";
                using var vitrosSampleDataPost = new HttpRequestMessage(HttpMethod.Post, elrifenApiUrl)
                {
                    Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
                };

                _persistenceService.Save(samples);
                _logger.LogInformation($"{samples.Count} Samples saved to Database");
                // A failed post is logged; the samples stay saved in the database.
                using var samplePostResult = await httpClient.SendAsync(vitrosSampleDataPost);
                if (!samplePostResult.IsSuccessStatusCode)
                    _logger.LogError($"The API answered {(int)samplePostResult.StatusCode} to the samples of " + filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failure while handling " + filePath);
            }
        }
    }
}
