/*
 * Starts, stops or restarts a Windows service by name through ServiceController. Each call waits
 * for the target state and returns a success flag with a comment that is stored in the XML row.
 * Failures are caught and turned into a "Failed: ..." comment, so callers never see an exception.
 * Restart is built from the stop and start methods.
 */
using System.ServiceProcess;
using Serilog;

namespace ServiceControlManager
{
    public class WindowsServiceHandler
    {
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// This is the limit for WaitForStatus. If a service does not reach the target state in 30
        /// seconds, WaitForStatus throws, and that becomes a failure result.
        /// </summary>
        private const int TimeoutSeconds = 30;

        public WindowsServiceHandler(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public (bool Success, string Comment) StartService(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // A service that is already running counts as success, and no start is sent.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    _logger.Information("'{Name}' already running.", serviceName);
                    return (true, "Successful");
                }
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(TimeoutSeconds));
                _logger.Information("'{Name}' started successfully.", serviceName);
                return (true, "Successful");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start '{Name}'.", serviceName);
                // Any error ends up here, such as an unknown service name, missing rights or a
                // timeout. The exception message becomes the stored comment.
                return (false, $"Failed: {ex.Message}");
            }
        }

        public (bool Success, string Comment) StopService(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // A service that is already stopped counts as success, which lets a restart go on
                // to the start step.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    _logger.Information("'{Name}' already stopped.", serviceName);
                    return (true, "Successful");
                }
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(TimeoutSeconds));
                _logger.Information("'{Name}' stopped successfully.", serviceName);
                return (true, "Successful");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop '{Name}'.", serviceName);
                return (false, $"Failed: {ex.Message}");
            }
        }

        public (bool Success, string Comment) RestartService(string serviceName)
        {
            _logger.Information("Restarting '{Name}'.", serviceName);
            var (stopped, stopComment) = StopService(serviceName);
            // If the stop fails, the start is never tried. The comment is prefixed, for example
            // "Failed on Stop: Failed: <message>".
            if (!stopped) return (false, $"Failed on Stop: {stopComment}");

            // Adds a one-second pause after the stopped state is confirmed and before the start is
            // sent.
            Thread.Sleep(1000);
            var (started, startComment) = StartService(serviceName);
            if (!started) return (false, $"Failed on Start: {startComment}");

            return (true, "Successful");
        }
    }
}
