using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using VitrosConsole.FolderWatcher;
using VitrosConsole.Parser;
using VitrosConsole.Persistence;
using VitrosConsole.Port;

namespace VitrosConsole
{
    class Program
    {
        private static IConfiguration configuration;
        private static ILogger logger;

        /// <summary>
        /// Builds configuration, then the services, then runs until 'q' is read from the console.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Establish Configuration
                ConfigurationBuilder configurationBuilder = new ConfigurationBuilder();
                BuildConfiguration(configurationBuilder);
                // Configuration must be built before ConfigureServices, because that method reads
                // the static field.
                configuration = configurationBuilder.Build();

                // Configure DI Services
                ServiceCollection services = new ServiceCollection();
                // A failure here is caught by the outer handler, where the logger is still null.
                ConfigureServices(services);

                // Build Service Provider
                var serviceProvider = services.BuildServiceProvider();
                // Creates the Samples and Results tables where the database has none yet.
                serviceProvider.GetService<ApplicationDbContext>().Database.EnsureCreated();

                // Initiate Main Class with service provider
                logger = serviceProvider.GetService<ILogger<Program>>();
                // Resolved from the root provider, so services it depends on are created once for
                // the app's lifetime.
                Application application = serviceProvider.GetService<Application>();

                try
                {
                    application.Start();
                    logger.LogInformation("Press 'q' to quit the application.");
                    // Blocks the main thread so the process, and with it the watcher, stays alive.
                    // Console.Read returns an int that is compared with the char code. It returns
                    // -1 at once at the end of the input, where no 'q' can come, so the thread
                    // sleeps there instead.
                    int key;
                    while ((key = Console.Read()) != 'q')
                    {
                        if (key == -1)
                            Thread.Sleep(Timeout.Infinite);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failure during Application run");
                    application.Start();
                }
            }
            catch (Exception exp)
            {
                // The logger is null when the failure happens before it was resolved, so the error
                // goes to the console instead.
                if (logger != null)
                    logger.LogError(exp, "Failure during Application Initialization");
                else
                    Console.WriteLine($"Failure during Application Initialization: {exp}");
            }
        }

        private static void BuildConfiguration(IConfigurationBuilder builder)
        {
            // With optional set to false, a missing appsettings.json throws at startup.
            // reloadOnChange picks up edits while the service runs.
            builder
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(configuration)
                .AddDbContext<ApplicationDbContext>(
                options =>
                {
                    // A "Sqlite" connection string, where set, makes SQLite stand in for SQL Server.
                    string sqliteConnection = configuration.GetConnectionString("Sqlite");
                    if (sqliteConnection != null)
                        options.UseSqlite(sqliteConnection);
                    else
                        options.UseSqlServer(configuration.GetConnectionString("DefaultConnection"));
                },
                ServiceLifetime.Scoped
            )
            // Configure Serial Port settings
            .Configure<SerialPortConfig>(configuration.GetSection("SerialPort"))
            //Add Logging
            .AddLogging(options =>
            {
                // Log levels come from the "Logging" section and apply to both the console and
                // NLog providers.
                options.AddConfiguration(configuration.GetSection("Logging"));
                options.AddConsole();
                options.AddNLog("nlog.config");
            })
            // Add Desired Services for Dependency Injection
            .AddTransient<SerialPortListener>()
            // Handles Vitros Sample,Calibration and Result Reaction start
            .AddTransient<Application>()
            // Handle Saving vitros samples,calibration and results
            .AddTransient<PersistenceService>()
            // Handle parsing vitros sample, calibration and result
            .AddTransient<VitrosParser>()
            // Handle observing local path folder for reaction received by vitros
            .AddTransient<FolderWatcherService>();
        }
    }
}
