/*
 * Runs a polling loop that reads service control requests from an XML file and carries them out
 * against Windows services. StartAsync reads the interval from configuration and arms a timer.
 * Each tick reads rows with Status "0" through XmlQueueProcessor, which also marks them "1". Each
 * request's action is then passed to WindowsServiceHandler, and its result is written back as
 * Status "2" or "3" with a time and comment. The timer is the only shared state; it is paused
 * during a run so runs never overlap.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Threading;

namespace ServiceControlManager
{
    public class ServiceControlManager : BackgroundService
    {
        private readonly Serilog.ILogger _logger = Log.ForContext<ServiceControlManager>();
        private readonly IConfiguration _config;
        private System.Timers.Timer _timer;

        public ServiceControlManager(IConfiguration configuration)
        {
            _config = configuration;
        }

        /// <summary>
        /// Nothing runs here, because all work is driven by the timer created in StartAsync.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Task.CompletedTask;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.Information("StartAsync(): ServiceControlManager starting.");

                // The interval is in milliseconds, parsed with the current culture. A missing or
                // unparsable value gives 120 * 1000 = 120000 ms, which is two minutes.
                if (!double.TryParse(_config["ServiceControlInterval"], out double intervalMs))
                {
                    intervalMs = 120 * 1000;
                    _logger.Warning("ServiceControlInterval not found. Defaulting to 2 min.");
                }

                _timer = new System.Timers.Timer();
                _timer.Interval = intervalMs;
                _timer.Elapsed += Timer_Elapsed;
                // Enabled = true and Start() both start the timer. AutoReset stays at its default,
                // so Elapsed repeats every interval.
                _timer.Enabled = true;
                _timer.Start();

                _logger.Information("Timer started. Interval={Interval}ms.", intervalMs);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in StartAsync().");
                // Rethrowing makes the host fail startup instead of running without a timer.
                throw;
            }

            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.Information("StopAsync(): ServiceControlManager stopping.");
            // The null checks cover a StartAsync that threw before the timer was created.
            _timer?.Stop();
            _timer?.Close();
            return base.StopAsync(cancellationToken);
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabling the timer stops another Elapsed from starting while a long run is still in
            // progress. The finally block turns it back on even after an error.
            _timer.Enabled = false;
            try
            {
                ProcessPendingRequests();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unhandled error in Timer_Elapsed.");
            }
            finally
            {
                _timer.Enabled = true;
            }
        }

        private void ProcessPendingRequests()
        {
            _logger.Information("ProcessPendingRequests() started at {Time}",
                DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt"));

            string repositoryPath = _config["RepositoryPath"] ?? string.Empty;
            string xmlPath = _config["XmlDataBasePath"] ?? string.Empty;
            // Missing keys become empty strings, which Path.Combine skips. With both keys absent,
            // the path is just "ServiceLog.xml", relative to the working directory.
            string xmlFile = Path.Combine(repositoryPath, xmlPath, "ServiceLog.xml");
            _logger.Information("XML path: {Path}", xmlFile);

            if (!File.Exists(xmlFile))
            {
                _logger.Warning("XML file not found at {Path}", xmlFile);
                return;
            }

            // Both helpers are created fresh on each tick and hold only the logger.
            var processor = new XmlQueueProcessor(_logger);
            var handler = new WindowsServiceHandler(_logger);

            // By the time this returns, the listed rows have already been rewritten to Status "1".
            List<ServiceRequest> pending = processor.GetPendingRequests(xmlFile);
            if (pending.Count == 0)
            {
                _logger.Information("No pending requests.");
                return;
            }

            _logger.Information("Processing {Count} request(s).", pending.Count);

            foreach (var req in pending)
            {
                _logger.Information("Id={Id} Service={Service} Action={Action}",
                    req.Id, req.ServiceName, req.Action);

                // ToLower makes matching case-insensitive, so "Restart" also matches. Any other
                // action, including an empty one, is recorded as a failure without touching a
                // service.
                var (success, comment) = req.Action.ToLower() switch
                {
                    "start" => handler.StartService(req.ServiceName),
                    "stop" => handler.StopService(req.ServiceName),
                    "restart" => handler.RestartService(req.ServiceName),
                    _ => (false, $"Unknown action: {req.Action}")
                };

                string actionTime = DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt");
                string status = success ? "2" : "3";
                // Each request is written back on its own, reopening the file every time. A
                // finished request is saved even if a later one fails.
                processor.UpdateRequest(xmlFile, req.Id, status, actionTime, comment);

                _logger.Information("Id={Id} → Status={Status} Comment={Comment}", req.Id, status, comment);
            }

            _logger.Information("ProcessPendingRequests() finished at {Time}",
                DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt"));
        }
    }

    /// <summary>
    /// Holds one pending Row from the XML file; missing attributes become empty strings.
    /// </summary>
    public class ServiceRequest
    {
        public int Id { get; set; }
        public string ServiceName { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
    }
}
