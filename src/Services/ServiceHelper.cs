/*
 * Switches a kiosk between two fingerprint RD services and starts, stops or restarts Windows
 * services through ServiceController. Mode switches rewrite the IsSSLEnabled element of an XML
 * config file, stop the Mantra service and restart the Idemia service, and GetMorphoMode reads
 * that same element back. The Any methods first check the name against KioskConfiguration, then
 * call private helpers that wait on pending states with 30-second timeouts. When Windows denies
 * access, that error is rethrown as UnauthorizedAccessException with an elevation hint, while the
 * query methods swallow every exception and return false, null or Unknown.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace QUADETRA.Services;

public static class ServiceHelper
{
    private const string ConfigPath =
        @"C:\IdemiaL1RdService\RDService\config_settings.xml";

    /// <summary>
    /// Win32 error code matched against the NativeErrorCode of the inner Win32Exception to detect a
    /// permission refusal.
    /// </summary>
    private const int ErrorAccessDenied = 5;

    public static void StartSBIService()
    {
        LogService.Write("Switching to SBI Mode.");

        // The config is written before any service is touched, so a missing file or tag throws
        // here and leaves both services as they were.
        UpdateSslSetting("1");

        StopService("MantraMIS100V2AVDM");

        RestartService("Idemia_L1RD_Service");

        LogService.Write("Morpho RD Service started in SBI Mode.");
    }

    public static void StartOtherService()
    {
        LogService.Write("Switching to Other Applications Mode.");

        UpdateSslSetting("0");

        StopService("MantraMIS100V2AVDM");

        RestartService("Idemia_L1RD_Service");

        LogService.Write("Morpho RD Service started in Other Applications Mode.");
    }

    public static void StartMantraService()
    {
        LogService.Write("Starting Mantra RD Service.");

        // Mirrors the mode switches: Idemia is stopped and Mantra started, and the config file is
        // left unchanged.
        StopService("Idemia_L1RD_Service");

        StartService("MantraMIS100V2AVDM");

        LogService.Write("Mantra RD Service started successfully.");
    }

    public static void StartPeriService()
    {
        LogService.Write("Starting PeriServices.");

        // Called directly, so PinpadService skips the supported-service check that the Any methods
        // apply.
        StartService("PinpadService");

        LogService.Write("PeriServices started successfully.");
    }

    public static void StartAnyService(string serviceName)
    {
        // An unsupported name throws InvalidOperationException before anything is logged or any
        // service is contacted.
        EnsureSupportedService(serviceName);

        LogService.Write($"Starting service: {serviceName}");

        StartService(serviceName);

        LogService.Write($"Service started: {serviceName}");
    }

    public static void StopAnyService(string serviceName)
    {
        EnsureSupportedService(serviceName);

        LogService.Write($"Stopping service: {serviceName}");

        StopService(serviceName);

        LogService.Write($"Service stopped: {serviceName}");
    }

    public static void RestartAnyService(string serviceName)
    {
        EnsureSupportedService(serviceName);

        LogService.Write($"Restarting service: {serviceName}");

        RestartService(serviceName);

        LogService.Write($"Service restarted: {serviceName}");
    }

    public static bool ServiceExists(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);

            // Reading Status is what queries the service manager, and it throws for an unknown
            // name, so the catch turns that into false.
            _ = service.Status;

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsServiceRunning(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);

            service.Refresh();

            return service.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            // Any failure, including a missing service, is reported as not running.
            return false;
        }
    }

    public static ServiceControllerStatus? GetServiceStatus(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);

            service.Refresh();

            return service.Status;
        }
        catch
        {
            // Null lets callers tell "could not query" apart from a real status.
            return null;
        }
    }

    public static MorphoMode GetMorphoMode()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return MorphoMode.Unknown;

            var xDoc  = XDocument.Load(ConfigPath);

            // A missing root or element yields null, which falls to Unknown, and Trim lets " 1 "
            // still map to Sbi.
            var value = xDoc.Root?.Element("IsSSLEnabled")?.Value.Trim();

            return value switch
            {
                "1" => MorphoMode.Sbi,
                "0" => MorphoMode.Other,
                _   => MorphoMode.Unknown
            };
        }
        catch
        {
            return MorphoMode.Unknown;
        }
    }

    private static void UpdateSslSetting(string value)
    {
        if (!File.Exists(ConfigPath))
            throw new FileNotFoundException(
                "Configuration file not found.",
                ConfigPath);

        var xDoc = XDocument.Load(ConfigPath);

        var element = xDoc.Root?.Element("IsSSLEnabled");

        if (element is null)
            throw new InvalidOperationException(
                "IsSSLEnabled tag not found.");

        // Only this element's text changes, but Save rewrites the whole file in place.
        element.Value = value;

        xDoc.Save(ConfigPath);
    }

    private static void EnsureSupportedService(string serviceName)
    {
        if (!KioskConfiguration.IsSupportedService(serviceName))
            throw new InvalidOperationException(
                $"Service '{serviceName}' is not managed by QUARILOR KIOSK TOOLS.");
    }

    private static void RestartService(string serviceName)
    {
        using var service = new ServiceController(serviceName);

        // Stop and start share one controller, so if the stop wait times out, the exception
        // propagates and the start never runs.
        StopService(service);
        StartService(service);
    }

    private static void StartService(string serviceName)
    {
        using var service = new ServiceController(serviceName);

        StartService(service);
    }

    /// <summary>
    /// Only access-denied errors are translated; other InvalidOperationExceptions and wait timeouts
    /// propagate unchanged.
    /// </summary>
    private static void StartService(ServiceController service)
    {
        try
        {
            StartServiceCore(service);
        }
        catch (InvalidOperationException exception)
            when (exception.InnerException is Win32Exception
                {
                    NativeErrorCode: ErrorAccessDenied
                })
        {
            throw CreateServiceAccessException(
                service.ServiceName,
                "start",
                exception);
        }
    }

    private static void StartServiceCore(ServiceController service)
    {
        service.Refresh();

        // A service that is already starting only needs waiting; issuing Start again is skipped.
        if (service.Status == ServiceControllerStatus.StartPending)
        {
            service.WaitForStatus(
                ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(30));

            return;
        }

        if (service.Status == ServiceControllerStatus.StopPending)
        {
            // Lets a stop in progress finish; the Refresh that follows makes the checks below see
            // Stopped rather than the stale StopPending.
            service.WaitForStatus(
                ServiceControllerStatus.Stopped,
                TimeSpan.FromSeconds(30));

            service.Refresh();
        }

        // Paused services are resumed with Continue rather than Start. For Running or
        // ContinuePending no command is sent, and the final wait returns once Running is reached.
        if (service.Status == ServiceControllerStatus.Paused ||
            service.Status == ServiceControllerStatus.PausePending)
        {
            service.Continue();
        }
        else if (service.Status != ServiceControllerStatus.Running &&
                 service.Status != ServiceControllerStatus.ContinuePending)
        {
            service.Start();
        }

        service.WaitForStatus(
            ServiceControllerStatus.Running,
            TimeSpan.FromSeconds(30));
    }

    private static void StopService(string serviceName)
    {
        using var service = new ServiceController(serviceName);

        StopService(service);
    }

    /// <summary>
    /// Same translation as the start path, labelled "stop" so the message names the refused action.
    /// </summary>
    private static void StopService(ServiceController service)
    {
        try
        {
            StopServiceCore(service);
        }
        catch (InvalidOperationException exception)
            when (exception.InnerException is Win32Exception
                {
                    NativeErrorCode: ErrorAccessDenied
                })
        {
            throw CreateServiceAccessException(
                service.ServiceName,
                "stop",
                exception);
        }
    }

    private static void StopServiceCore(ServiceController service)
    {
        service.Refresh();

        // Stopping an already stopped service is a no-op, so StartSBIService works whether or not
        // Mantra was running.
        if (service.Status == ServiceControllerStatus.Stopped)
            return;

        if (service.Status == ServiceControllerStatus.StopPending)
        {
            service.WaitForStatus(
                ServiceControllerStatus.Stopped,
                TimeSpan.FromSeconds(30));

            return;
        }

        // Waits for a start in progress to finish before sending Stop, then refreshes so the state
        // is current.
        if (service.Status == ServiceControllerStatus.StartPending)
        {
            service.WaitForStatus(
                ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(30));

            service.Refresh();
        }

        // Running and Paused services, and anything that finished starting above, all reach this
        // Stop call.
        service.Stop();

        service.WaitForStatus(
            ServiceControllerStatus.Stopped,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Builds the message from the action verb and service name, and keeps the original exception
    /// as the inner exception for diagnosis.
    /// </summary>
    private static UnauthorizedAccessException CreateServiceAccessException(
        string serviceName,
        string action,
        Exception innerException)
    {
        return new UnauthorizedAccessException(
            $"Windows denied permission to {action} the '{serviceName}' service. " +
            "Restart QUARILOR KIOSK TOOLS as administrator. If it is already elevated, " +
            "the service has a custom permission policy that must be updated by the " +
            "system administrator.",
            innerException);
    }
}
