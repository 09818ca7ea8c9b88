/*
 * Sets up file logging, then builds and runs a host that can run as a Windows service and hosts
 * the ServiceControlManager background service. A bootstrap logger records startup and failures
 * before configuration is read. Once the host is built, Serilog is reconfigured from the host
 * configuration.
 */
using Serilog;
using Serilog.Settings.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ServiceControlManager
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Bootstrap logger used until the host's Serilog setup replaces it: a 1 GiB size cap
            // on one file with rolling on size turned off.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("ServiceControlManager.txt",
                    rollingInterval: RollingInterval.Infinite,
                    fileSizeLimitBytes: 1073741824,
                    retainedFileCountLimit: 31,
                    rollOnFileSizeLimit: false,
                    shared: false,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateBootstrapLogger();

            try
            {
                var hostBuilder = Host.CreateDefaultBuilder(args)
                    .UseWindowsService()
                    .ConfigureServices((hostContext, services) =>
                    {
                        services.AddHostedService<ServiceControlManager>();
                    })
                    .UseSerilog((context, services, configuration) =>
                    {
                        // Sink and level settings come from host configuration such as
                        // appsettings, so they override the bootstrap file settings.
                        configuration.ReadFrom.Configuration(context.Configuration);
                    });

                Log.Information("Starting ServiceControlManager.");
                hostBuilder.Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "ServiceControlManager failed to start.");
            }
            finally
            {
                // Runs on normal shutdown and after a fatal error, so buffered events are written
                // out.
                Log.CloseAndFlush();
            }
        }
    }
}
