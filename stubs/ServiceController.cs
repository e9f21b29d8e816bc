// Stand-in for the Windows Service Control Manager, compiled in place of the
// System.ServiceProcess.ServiceController package when the program is not built on Windows.
// Each service is a file named after it, in the folder that KIOSK_SERVICES_DIR names (by default
// KioskServices under the temp path), holding its status name. Only the members ServiceHelper calls.
// Commands are refused as Windows refuses them: Start unless stopped, Stop and Continue when
// stopped, and any of them when the file is read-only (access denied).
using System;
using System.ComponentModel;
using System.IO;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

public sealed class ServiceController : IDisposable
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceNotActive = 1062;

    public ServiceController(string name)
    {
        ServiceName = name;
    }

    public string ServiceName { get; }

    /// <summary>
    /// Read from the service's file at each access; a missing file means the service is not installed.
    /// </summary>
    public ServiceControllerStatus Status
    {
        get
        {
            if (!File.Exists(FilePath))
                throw new InvalidOperationException(
                    $"Service {ServiceName} was not found on computer '.'.");

            return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(FilePath).Trim());
        }
    }

    private string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("KIOSK_SERVICES_DIR")
            ?? Path.Combine(Path.GetTempPath(), "KioskServices"),
        ServiceName);

    /// <summary>
    /// Status is never cached, so there is nothing to refresh.
    /// </summary>
    public void Refresh()
    {
    }

    public void Start() => Command(
        ServiceControllerStatus.StartPending, "start",
        Status == ServiceControllerStatus.Stopped, ErrorServiceAlreadyRunning);

    public void Stop() => Command(
        ServiceControllerStatus.StopPending, "stop",
        Status != ServiceControllerStatus.Stopped, ErrorServiceNotActive);

    public void Continue() => Command(
        ServiceControllerStatus.ContinuePending, "continue",
        Status != ServiceControllerStatus.Stopped, ErrorServiceNotActive);

    /// <summary>
    /// A pending status reaches its end here, at once; any other status stays as it is.
    /// </summary>
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        ServiceControllerStatus current = Status;
        ServiceControllerStatus status = current switch
        {
            ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending
                => ServiceControllerStatus.Running,
            ServiceControllerStatus.StopPending => ServiceControllerStatus.Stopped,
            ServiceControllerStatus.PausePending => ServiceControllerStatus.Paused,
            _ => current
        };

        if (status != current)
            File.WriteAllText(FilePath, status.ToString());

        if (status != desiredStatus)
            throw new TimeoutException(
                $"Service {ServiceName} did not reach {desiredStatus} within {timeout}.");
    }

    public void Dispose()
    {
    }

    private void Command(
        ServiceControllerStatus pendingStatus, string action, bool accepted, int refusal)
    {
        // A read-only file is a service the user has no right to control.
        if (new FileInfo(FilePath).IsReadOnly)
            refusal = ErrorAccessDenied;
        else if (accepted)
        {
            File.WriteAllText(FilePath, pendingStatus.ToString());
            return;
        }

        throw new InvalidOperationException(
            $"Cannot {action} service {ServiceName} on computer '.'.",
            new Win32Exception(refusal));
    }
}
