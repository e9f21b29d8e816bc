/*
 * Exercises ServiceHelper's start, stop, restart, query and mode-switch calls against services
 * modelled as files, plus the config file that GetMorphoMode reads. Dispose restores the previous
 * folder and environment variable and deletes the temporary folder, so every test begins with no
 * service installed and no config. Install seeds a service with a given status, and the tests then
 * assert the status ServiceHelper reports after each call.
 */
using System;
using System.IO;
using System.ServiceProcess;
using QUADETRA.Services;
using Xunit;

namespace QUADETRA.Tests;

/// <summary>
/// Runs ServiceHelper on the Service Control Manager stand-in, in a folder of its own that is also
/// the current folder, where the fixed config path is a file of that name. The tests of one class
/// never run in parallel, and no other class changes these.
/// </summary>
public class ServiceHelperTests : IDisposable
{
    private const string Idemia = "Idemia_L1RD_Service";
    private const string Mantra = "MantraMIS100V2AVDM";
    private const string Pinpad = "PinpadService";
    private const string ConfigPath = @"C:\IdemiaL1RdService\RDService\config_settings.xml";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own freshly created
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("kiosk-tests-").FullName;
    private readonly string _previousFolder = Environment.CurrentDirectory;
    /// <summary>
    /// Saved so that Dispose can restore the previous value, including null when the variable was
    /// unset.
    /// </summary>
    private readonly string? _previousServicesDir = Environment.GetEnvironmentVariable("KIOSK_SERVICES_DIR");

    public ServiceHelperTests()
    {
        Environment.CurrentDirectory = _folder;
        Environment.SetEnvironmentVariable("KIOSK_SERVICES_DIR", _folder);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousFolder;
        Environment.SetEnvironmentVariable("KIOSK_SERVICES_DIR", _previousServicesDir);
        Directory.Delete(_folder, recursive: true);
    }

    private void Install(string serviceName, ServiceControllerStatus status, bool readOnly = false)
    {
        // The file is named after the service and holds the status name, such as "Running";
        // readOnly marks the file read-only, which the refusal test below pairs with
        // UnauthorizedAccessException.
        string path = Path.Combine(_folder, serviceName);
        File.WriteAllText(path, status.ToString());
        new FileInfo(path).IsReadOnly = readOnly;
    }

    private static void AssertStatus(ServiceControllerStatus expected, string serviceName)
    {
        Assert.Equal(expected, ServiceHelper.GetServiceStatus(serviceName));
    }

    /// <summary>
    /// Reads the text of the IsSSLEnabled element under the config root; the null-forgiving
    /// operators mean that a missing root or element fails the test with an exception.
    /// </summary>
    private static string SslSetting() =>
        System.Xml.Linq.XDocument.Load(ConfigPath).Root!.Element("IsSSLEnabled")!.Value;

    [Fact]
    public void AnyServiceActions_ChangeTheStatusAndWriteTheirLogLines()
    {
        Install(Pinpad, ServiceControllerStatus.Stopped);
        // The log's length before the calls, or zero when there is no log yet, so the reader below
        // only sees lines this test wrote.
        long logLength = File.Exists(LogService.LogFilePath) ? new FileInfo(LogService.LogFilePath).Length : 0;

        ServiceHelper.StartAnyService(Pinpad);
        AssertStatus(ServiceControllerStatus.Running, Pinpad);
        ServiceHelper.StopAnyService(Pinpad);
        AssertStatus(ServiceControllerStatus.Stopped, Pinpad);
        ServiceHelper.RestartAnyService(Pinpad);
        AssertStatus(ServiceControllerStatus.Running, Pinpad);

        using var log = new StreamReader(File.OpenRead(LogService.LogFilePath));
        log.BaseStream.Seek(logLength, SeekOrigin.Begin);
        string written = log.ReadToEnd();
        Assert.Contains($"Service started: {Pinpad}", written);
        Assert.Contains($"Service stopped: {Pinpad}", written);
        Assert.Contains($"Service restarted: {Pinpad}", written);
    }

    [Fact]
    public void StartAndStop_ContinueAPausedServiceAndLeaveAStoppedOneSo()
    {
        // Start on a Paused service must end Running, and Stop on a Stopped one must leave it
        // Stopped without throwing.
        Install(Pinpad, ServiceControllerStatus.Paused);
        Install(Mantra, ServiceControllerStatus.Stopped);

        ServiceHelper.StartAnyService(Pinpad);
        ServiceHelper.StopAnyService(Mantra);

        AssertStatus(ServiceControllerStatus.Running, Pinpad);
        AssertStatus(ServiceControllerStatus.Stopped, Mantra);
    }

    [Fact]
    public void StartAndStop_WaitOutAPendingStatusBeforeSendingTheirCommand()
    {
        // Each service begins in a pending state that opposes or matches its command, for example
        // StopPending then Start, which must still end Running.
        Install(Pinpad, ServiceControllerStatus.StartPending);
        Install(Mantra, ServiceControllerStatus.StopPending);
        Install(Idemia, ServiceControllerStatus.StartPending);

        ServiceHelper.StartAnyService(Pinpad);
        ServiceHelper.StartAnyService(Mantra);
        ServiceHelper.StopAnyService(Idemia);

        AssertStatus(ServiceControllerStatus.Running, Pinpad);
        AssertStatus(ServiceControllerStatus.Running, Mantra);
        AssertStatus(ServiceControllerStatus.Stopped, Idemia);
    }

    [Fact]
    public void ModeSwitches_WriteTheSettingAndLeaveOnlyIdemiaRunning()
    {
        // Starts at 0 so that StartSBIService must visibly write 1 and make GetMorphoMode return
        // Sbi.
        File.WriteAllText(ConfigPath, "<Settings><IsSSLEnabled>0</IsSSLEnabled></Settings>");
        Install(Idemia, ServiceControllerStatus.Stopped);
        Install(Mantra, ServiceControllerStatus.Running);

        ServiceHelper.StartSBIService();
        Assert.Equal("1", SslSetting());
        Assert.Equal(MorphoMode.Sbi, ServiceHelper.GetMorphoMode());
        AssertStatus(ServiceControllerStatus.Stopped, Mantra);
        AssertStatus(ServiceControllerStatus.Running, Idemia);

        // Mantra is set Running again so that the switch to Other is also shown to stop it, while
        // Idemia stays Running.
        Install(Mantra, ServiceControllerStatus.Running);
        ServiceHelper.StartOtherService();
        Assert.Equal("0", SslSetting());
        Assert.Equal(MorphoMode.Other, ServiceHelper.GetMorphoMode());
        AssertStatus(ServiceControllerStatus.Stopped, Mantra);
        AssertStatus(ServiceControllerStatus.Running, Idemia);
    }

    [Fact]
    public void GetMorphoMode_IsUnknownForAMissingFileOrAnotherValue()
    {
        // No config file exists yet in the fresh folder; a value of 2, which is neither the 1 nor
        // the 0 the mode switches write, also maps to Unknown.
        Assert.Equal(MorphoMode.Unknown, ServiceHelper.GetMorphoMode());

        File.WriteAllText(ConfigPath, "<Settings><IsSSLEnabled>2</IsSSLEnabled></Settings>");
        Assert.Equal(MorphoMode.Unknown, ServiceHelper.GetMorphoMode());
    }

    [Fact]
    public void ModeSwitches_ThrowBeforeTouchingAServiceWhenTheConfigIsMissingOrHasNoSetting()
    {
        Install(Idemia, ServiceControllerStatus.Stopped);
        Install(Mantra, ServiceControllerStatus.Running);

        // A missing config gives FileNotFoundException and a config without IsSSLEnabled gives
        // InvalidOperationException; the status checks that follow show that neither switch
        // changed Idemia or Mantra.
        Assert.Throws<FileNotFoundException>(ServiceHelper.StartSBIService);

        File.WriteAllText(ConfigPath, "<Settings />");
        Assert.Throws<InvalidOperationException>(ServiceHelper.StartOtherService);

        AssertStatus(ServiceControllerStatus.Stopped, Idemia);
        AssertStatus(ServiceControllerStatus.Running, Mantra);
    }

    [Fact]
    public void StartMantraAndPeri_StartTheirServices()
    {
        Install(Idemia, ServiceControllerStatus.Running);
        Install(Mantra, ServiceControllerStatus.Stopped);
        Install(Pinpad, ServiceControllerStatus.Stopped);

        // StartMantraService stops a running Idemia as well as starting Mantra, while
        // StartPeriService is checked only for starting Pinpad.
        ServiceHelper.StartMantraService();
        AssertStatus(ServiceControllerStatus.Stopped, Idemia);
        AssertStatus(ServiceControllerStatus.Running, Mantra);

        ServiceHelper.StartPeriService();
        AssertStatus(ServiceControllerStatus.Running, Pinpad);
    }

    [Fact]
    public void RefusedStartOrStop_ComesOutAsUnauthorizedAccessNamingTheService()
    {
        Install(Idemia, ServiceControllerStatus.Stopped, readOnly: true);
        Install(Mantra, ServiceControllerStatus.Running, readOnly: true);

        var start = Assert.Throws<UnauthorizedAccessException>(() => ServiceHelper.StartAnyService(Idemia));
        var stop = Assert.Throws<UnauthorizedAccessException>(() => ServiceHelper.StopAnyService(Mantra));

        // The exception message must name the service whose start or stop was refused.
        Assert.Contains(Idemia, start.Message);
        Assert.Contains(Mantra, stop.Message);
    }

    [Fact]
    public void Queries_TellAMissingServiceFromAnInstalledOne()
    {
        // With nothing installed, a service is reported as absent and not running, and its status
        // is null rather than an exception.
        Assert.False(ServiceHelper.ServiceExists(Pinpad));
        Assert.False(ServiceHelper.IsServiceRunning(Pinpad));
        Assert.Null(ServiceHelper.GetServiceStatus(Pinpad));

        Install(Pinpad, ServiceControllerStatus.Running);
        Install(Mantra, ServiceControllerStatus.Paused);

        Assert.True(ServiceHelper.ServiceExists(Pinpad));
        Assert.True(ServiceHelper.IsServiceRunning(Pinpad));
        // A Paused service exists but does not count as running.
        Assert.False(ServiceHelper.IsServiceRunning(Mantra));
        Assert.Equal(ServiceControllerStatus.Paused, ServiceHelper.GetServiceStatus(Mantra));
    }
}
