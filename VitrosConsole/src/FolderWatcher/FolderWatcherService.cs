/*
 * Makes sure a folder exists, creating it and any missing parent folders, and returns a
 * FileSystemWatcher on it that is already raising events. No handlers are attached here, so the
 * caller must subscribe to the watcher's events and dispose of it.
 */
using Microsoft.Extensions.Logging;
using System.IO;

namespace VitrosConsole.FolderWatcher
{
    public class FolderWatcherService
    {
        private readonly ILogger _logger;

        public FolderWatcherService(ILogger<FolderWatcherService> logger)
        {
            _logger = logger;
        }

        public FileSystemWatcher GetFolderWatcher(string folderPath)
        {
            // The FileSystemWatcher constructor throws for a path that does not exist, so the
            // folder is created first.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            FileSystemWatcher folderWatcher = new FileSystemWatcher(folderPath)
            {
                //Watch for changes in LastAccess and LastWrite times, and the renaming of files or directories.
                NotifyFilter = NotifyFilters.FileName
                                | NotifyFilters.DirectoryName
                                | NotifyFilters.LastWrite
                                | NotifyFilters.LastAccess
            };

            // Begin watching.
            folderWatcher.EnableRaisingEvents = true;
            _logger.LogInformation("Folder watcher binded in " + folderPath);

            return folderWatcher;
        }
    }
}
