// Stand-in for the Windows Service Control Manager, compiled in only when not building on Windows.
// Its installed services are the files in the folder that STUB_SERVICES_DIR names ("services" in the
// current directory when it is unset): one file a service, named as the service, holding Running or Stopped.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        private string StateFile =>
            Path.Combine(Environment.GetEnvironmentVariable("STUB_SERVICES_DIR") ?? "services", _name);

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StateFile))
                    throw new InvalidOperationException($"Service '{_name}' was not found on computer '.'.");
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StateFile).Trim());
            }
        }

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        private void SetStatus(ServiceControllerStatus status)
        {
            _ = Status;
            File.WriteAllText(StateFile, status.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new System.TimeoutException($"Service '{_name}' did not reach {desiredStatus} in time.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
