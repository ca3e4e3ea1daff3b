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
            var filewatcher = _folderWatcherService.GetFolderWatcher(folderPath);

            // Only Created events are handled, so later writes to an existing file are never
            // picked up.
            filewatcher.Created += OnVitrosFileAdded;

            SerialPort serialPort = _serialPortListener.GetSerialPort();
            serialPort.DataReceived += OnDataReceived;
            serialPort.Open();
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;
            // ReadLine blocks until a newline arrives, so each call forwards exactly one analyzer
            // line.
            string data = port.ReadLine();
            Console.WriteLine($"Data: {data}");
            WriteToFile(data);
        }

        private void WriteToFile(string data)
        {
            string folderPath = _configuration.GetSection("FolderPath").Value;
            // The file name is today's date as yyyy-MM-dd appended directly to FolderPath, so
            // FolderPath needs a trailing separator.
            string vitrosResultModelPath = folderPath + DateTime.Now.ToString("yyyy-MM-dd");
            using FileStream fileStream = new FileStream(vitrosResultModelPath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using StreamWriter streamWriter = new StreamWriter(fileStream);
            streamWriter.WriteLine(data);
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions here do not reach Start or
        /// Main.
        /// </summary>
        private async void OnVitrosFileAdded(object sender, FileSystemEventArgs e)
        {
            string filePath = e.FullPath;
            _logger.LogInformation("Detected new file. " + filePath);
            // Find all vitrosDataModel
            List<Sample> samples = _vitrosParser.Parse(filePath);

            // Tells the API which analyzer these samples came from.
            string machineCode = "V250";
            string jsonContent = JsonSerializer.Serialize(samples);
            
            HttpClient httpClient = new HttpClient();
            string elrifenApiUrl = $"https://localhost:44377/Vitros/ReceiveSample?MachineCode={machineCode}";
            var vistrosSampleDataPost = new HttpRequestMessage(HttpMethod.Post, elrifenApiUrl)
            {
                Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
            };

            _persistenceService.Save(samples);
            _logger.LogInformation($"{samples.Count} Samples saved to Database");
            // The response status is read but does not change anything after this point.
            var samplePostResult = await httpClient.SendAsync(vistrosSampleDataPost);
            bool isRequestSuccessfull = samplePostResult.IsSuccessStatusCode;
        }
    }
}
