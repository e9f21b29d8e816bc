/*
 * Downloads a ZIP update package over HTTPS into a new temporary folder and extracts it within
 * size and path limits. It then picks the most installer-like executable inside and runs it
 * elevated, but only when that executable's version is newer than the running assembly.
 * DownloadAndInstallAsync runs the steps in a fixed order: download, extract, select, version
 * check, install, verify. ReportProgress reports progress after each step. After a successful
 * install the code polls the installed executable until it shows the expected version, unless a
 * restart is pending, and the temporary folder is removed in a finally block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using QUADETRA;
using Microsoft.Win32;

namespace QUADETRA.Services;

/// <summary>
/// Completed is sent both when the update is skipped as already current and after a verified
/// install.
/// </summary>
public enum UpdateProgressStage
{
    Downloading,
    Installing,
    Completed
}

/// <summary>
/// Each stage restarts its own scale, so Installing begins again at 0 after Downloading reaches
/// 100; ReportProgress clamps every value to 0–100 before callers see it.
/// </summary>
public readonly record struct UpdateProgressInfo(
    UpdateProgressStage Stage,
    int Percentage,
    string StatusText);

/// <summary>
/// ExitCode is the installer process's exit code, or 0 when AlreadyUpToDate is true and no
/// installer ran.
/// </summary>
public readonly record struct UpdateInstallationResult(
    int ExitCode,
    string InstallerName,
    bool AlreadyUpToDate = false)
{
    /// <summary>
    /// 1641 and 3010 are the Windows codes for a restart initiated or required;
    /// DownloadAndInstallAsync accepts them alongside 0 as success.
    /// </summary>
    public bool RestartRequired => ExitCode is 1641 or 3010;
}

public static class UpdateService
{
    public const string PackageUrl = "https://downloads.example/wp-content/uploads/2026/08/QUARILOR-KIOSK-TOOLS.zip";

    /// <summary>
    /// Parsed once during type initialization, so a malformed address fails on first use of the
    /// class rather than inside an update call.
    /// </summary>
    private static readonly Uri PackageUri = new(PackageUrl, UriKind.Absolute);
    /// <summary>
    /// One client shared by every update attempt in the process, so connections and default headers
    /// are reused.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();

    // A legitimate installer package should be well below these limits. They reject malformed or
    // malicious archives before they can exhaust disk space on the Kiosk.
    private const long MaximumDownloadBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Summed from each entry's declared uncompressed Length as entries are processed, so
    /// extraction stops at the first entry that pushes the total past 1 GiB.
    /// </summary>
    private const long MaximumExtractedBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Joined to the registered InstallLocation to find the executable whose version is checked
    /// after installing.
    /// </summary>
    private const string InstalledApplicationName = "QUARILOR KIOSK TOOLS.exe";
    /// <summary>
    /// Opened under HKLM; if the key or its InstallLocation value is missing, verification reads
    /// the running process's own executable instead.
    /// </summary>
    private const string UninstallRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A67B4871-208D-4CD1-B3CC-7E4D6C52A944}_is1";

    /// <summary>
    /// Returns only when the application is already current or the install exits with an accepted
    /// code and passes verification; every other outcome, including cancellation, surfaces as an
    /// exception.
    /// </summary>
    public static async Task<UpdateInstallationResult> DownloadAndInstallAsync(
        IProgress<UpdateProgressInfo>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (PackageUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The update package must use a secure HTTPS address.");
        }

        // A fresh GUID per call gives each attempt its own folder, so the CreateNew file modes
        // used later never meet leftovers from an earlier run.
        string updateFolder = Path.Combine(
            Path.GetTempPath(),
            $"QUARILOR-Kiosk-Tools-Update-{Guid.NewGuid():N}");
        string packagePath = Path.Combine(updateFolder, "QUARILOR-KIOSK-TOOLS.zip");
        string extractFolder = Path.Combine(updateFolder, "Extracted");

        Directory.CreateDirectory(updateFolder);

        try
        {
            ReportProgress(progress, UpdateProgressStage.Downloading, 0, "Downloading");
            await DownloadPackageAsync(packagePath, progress, cancellationToken);

            ReportProgress(progress, UpdateProgressStage.Installing, 0, "Installing");
            // Extraction is synchronous, so it runs on the thread pool to keep the caller's thread
            // free.
            await Task.Run(() => ExtractPackageSafely(packagePath, extractFolder), cancellationToken);

            ReportProgress(progress, UpdateProgressStage.Installing, 20, "Installing");
            string installerPath = SelectInstaller(extractFolder);

            ReportProgress(progress, UpdateProgressStage.Installing, 30, "Installing");
            // Read once and reused for both the comparison and verification; null means no
            // parsable version and lets the install proceed.
            Version? installerVersion = GetExecutableVersion(installerPath);

            if (!IsInstallerNewerThanCurrentApplication(installerVersion))
            {
                ReportProgress(progress, UpdateProgressStage.Completed, 100, "Application already up to date");
                return new UpdateInstallationResult(0, Path.GetFileName(installerPath), AlreadyUpToDate: true);
            }

            int exitCode = await RunInstallerAsync(installerPath, progress, cancellationToken);

            // Any other exit code aborts before verification; the finally block still removes the
            // temporary folder.
            if (exitCode is not 0 and not 1641 and not 3010)
            {
                throw new InvalidOperationException($"The installer stopped with exit code {exitCode}.");
            }

            // VerifyInstalledVersionAsync returns at once when restartRequired is true, so a
            // pending restart skips the version check.
            await VerifyInstalledVersionAsync(
                installerVersion,
                restartRequired: exitCode is 1641 or 3010,
                cancellationToken);

            ReportProgress(progress, UpdateProgressStage.Installing, 100, "Installing");
            ReportProgress(progress, UpdateProgressStage.Completed, 100, "Update/Upgrade Successful");
            return new UpdateInstallationResult(exitCode, Path.GetFileName(installerPath));
        }
        finally
        {
            TryDeleteDirectory(updateFolder);
        }
    }

    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new()
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
        // Sent as the User-Agent on every request made by the shared client.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("QUARILOR-Kiosk-Tools-Updater/1.1.5");
        return client;
    }

    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in 80 KB
    /// chunks instead of being buffered in memory.
    /// </summary>
    private static async Task DownloadPackageAsync(
        string destinationPath,
        IProgress<UpdateProgressInfo>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await HttpClient.GetAsync(
            PackageUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        response.EnsureSuccessStatusCode();

        // Content-Length may be absent; then only the running byte count enforces the limit and no
        // intermediate percentages are reported.
        long? contentLength = response.Content.Headers.ContentLength;
        if (contentLength is > MaximumDownloadBytes)
        {
            throw new InvalidOperationException("The update package is larger than the permitted limit.");
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if the file already exists instead of overwriting it.
        await using FileStream destination = new(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        byte[] buffer = new byte[81920];
        long totalBytes = 0;
        int lastReportedPercentage = 0;

        while (true)
        {
            int bytesRead = await source.ReadAsync(buffer, cancellationToken);
            if (bytesRead == 0)
            {
                break;
            }

            totalBytes += bytesRead;
            // Counted on the bytes actually received, because the declared length may be missing
            // or differ from the real body.
            if (totalBytes > MaximumDownloadBytes)
            {
                throw new InvalidOperationException("The update package exceeded the permitted limit.");
            }

            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

            if (contentLength is > 0)
            {
                // Capped at 99 so 100 appears only after the stream ends; for example 30 MB of 120
                // MB gives 3000/120 = 25. A report is sent only when the whole percentage rises,
                // so at most 99 such reports are sent.
                int downloadedPercentage = (int)Math.Min(99, totalBytes * 100 / contentLength.Value);
                if (downloadedPercentage > lastReportedPercentage)
                {
                    lastReportedPercentage = downloadedPercentage;
                    ReportProgress(progress, UpdateProgressStage.Downloading, downloadedPercentage, "Downloading");
                }
            }
        }

        // An empty body is rejected here, before extraction would fail on it.
        if (totalBytes == 0)
        {
            throw new InvalidOperationException("The downloaded update package is empty.");
        }

        ReportProgress(progress, UpdateProgressStage.Downloading, 100, "Downloading");
    }

    /// <summary>
    /// Any limit or path violation throws, leaving partly written files for the caller's finally
    /// block to delete.
    /// </summary>
    private static void ExtractPackageSafely(string packagePath, string extractFolder)
    {
        Directory.CreateDirectory(extractFolder);

        // The trailing separator stops a sibling folder such as "Extracted2" from passing the
        // prefix test meant for "Extracted".
        string destinationRoot = Path.GetFullPath(extractFolder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count == 0)
        {
            throw new InvalidDataException("The update ZIP does not contain any files.");
        }

        long extractedBytes = 0;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // checked raises OverflowException instead of letting the sum wrap to a small value
            // that would pass the limit.
            extractedBytes = checked(extractedBytes + entry.Length);
            if (extractedBytes > MaximumExtractedBytes)
            {
                throw new InvalidDataException("The extracted update exceeds the permitted limit.");
            }

            // Both slash styles are mapped to the platform separator so GetFullPath resolves ".."
            // segments written either way.
            string normalizedEntryPath = entry.FullName
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            // GetFullPath collapses "..", so an entry such as "../x.exe" resolves outside the root
            // and fails the case-insensitive prefix check.
            string destinationPath = Path.GetFullPath(Path.Combine(extractFolder, normalizedEntryPath));
            if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update ZIP contains an unsafe file path.");
            }

            // An empty Name means the entry's full name ends with a separator and stands for a
            // folder.
            bool isFolderEntry = string.IsNullOrEmpty(entry.Name);
            if (isFolderEntry)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            string? parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            using Stream sourceStream = entry.Open();
            using FileStream destinationStream = new(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);

            sourceStream.CopyTo(destinationStream);
        }
    }

    /// <summary>
    /// Candidates are ordered by priority, then by fewest separators (the shallowest folder), then
    /// alphabetically, and the first one wins.
    /// </summary>
    private static string SelectInstaller(string extractFolder)
    {
        // Names containing "uninstall" and zero-length files are dropped before IsLikelyInstaller
        // reads version resources.
        string[] installers = Directory.GetFiles(extractFolder, "*.exe", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).Contains("uninstall", StringComparison.OrdinalIgnoreCase))
            .Where(path => new FileInfo(path).Length > 0)
            .Where(IsLikelyInstaller)
            .OrderBy(GetInstallerPriority)
            .ThenBy(path => path.Count(character => character == Path.DirectorySeparatorChar))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (installers.Length == 0)
        {
            throw new InvalidDataException(
                "No installer EXE was found in the update ZIP. The package must contain a Setup or Installer executable, not only the standalone application.");
        }

        return installers[0];
    }

    /// <summary>
    /// Accepts a file when "setup" or "installer" appears in its name or in its version-resource
    /// description; an executable with neither is rejected.
    /// </summary>
    private static bool IsLikelyInstaller(string path)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
        string description = versionInfo.FileDescription ?? string.Empty;

        return fileName.Contains("setup", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("installer", StringComparison.OrdinalIgnoreCase)
            || description.Contains("setup", StringComparison.OrdinalIgnoreCase)
            || description.Contains("installer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower values sort first: "Setup.exe" gets 0, "AppSetup_x64.exe" gets 1, and a name holding
    /// only the product strings gets 2. Values 0 for "install", 2 and 3 can only apply to files
    /// that IsLikelyInstaller matched through their description.
    /// </summary>
    private static int GetInstallerPriority(string path)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);

        if (fileName.Equals("setup", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("install", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (fileName.Contains("setup", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("installer", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (fileName.Contains("QUARILOR", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("KIOSK TOOLS", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return 3;
    }

    /// <summary>
    /// Compares against the assembly that contains this class, not the installed executable. Equal
    /// versions count as up to date, and an unknown version on either side is treated as newer so
    /// the update still runs.
    /// </summary>
    private static bool IsInstallerNewerThanCurrentApplication(Version? installerVersion)
    {
        Version? currentVersion = typeof(UpdateService).Assembly.GetName().Version;

        if (currentVersion is null || installerVersion is null)
        {
            return true;
        }

        return installerVersion > currentVersion;
    }

    /// <summary>
    /// ProductVersion is preferred and FileVersion is used only when ProductVersion is blank; an
    /// unparsable ProductVersion gives null without trying FileVersion.
    /// </summary>
    private static Version? GetExecutableVersion(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            return null;
        }

        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executablePath);

        return TryParseVersion(
            string.IsNullOrWhiteSpace(versionInfo.ProductVersion)
                ? versionInfo.FileVersion
                : versionInfo.ProductVersion,
            out Version? version)
            ? version
            : null;
    }

    /// <summary>
    /// Polls up to 10 times, 500 ms apart (about 5 seconds), until the installed executable reports
    /// at least the expected version.
    /// </summary>
    private static async Task VerifyInstalledVersionAsync(
        Version? expectedVersion,
        bool restartRequired,
        System.Threading.CancellationToken cancellationToken)
    {
        if (expectedVersion is null || restartRequired)
        {
            return;
        }

        Version? installedVersion = null;

        for (int attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string? installedExecutablePath = GetInstalledExecutablePath();
            if (!string.IsNullOrWhiteSpace(installedExecutablePath))
            {
                installedVersion = GetExecutableVersion(installedExecutablePath);
                if (installedVersion is not null && installedVersion >= expectedVersion)
                {
                    return;
                }
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }

        // installedVersion holds the last successful read, so the message shows the most recent
        // version seen or "not detected".
        string installedVersionText = installedVersion?.ToString() ?? "not detected";
        throw new InvalidOperationException(
            $"The installer exited successfully, but the installed application is still version {installedVersionText}. Expected version {expectedVersion}. Update/Upgrade was not completed.");
    }

    private static string? GetInstalledExecutablePath()
    {
        using RegistryKey? uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallRegistryKeyPath);
        string? installLocation = uninstallKey?.GetValue("InstallLocation") as string;

        if (string.IsNullOrWhiteSpace(installLocation))
        {
            return Environment.ProcessPath;
        }

        return Path.Combine(installLocation, InstalledApplicationName);
    }

    private static bool TryParseVersion(string? value, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Keeps only the text before the first '+', '-' or space, so "2.3.1+abc" or "2.3.1-beta"
        // parses as 2.3.1; Version.TryParse still rejects strings with fewer than two or more than
        // four parts.
        string normalized = value.Split(['+', '-', ' '], StringSplitOptions.RemoveEmptyEntries)[0];
        return Version.TryParse(normalized, out version);
    }

    /// <summary>
    /// If the elevation prompt is declined, Process.Start throws and the exception propagates out
    /// of DownloadAndInstallAsync.
    /// </summary>
    private static async Task<int> RunInstallerAsync(
        string installerPath,
        IProgress<UpdateProgressInfo>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        ReportProgress(progress, UpdateProgressStage.Installing, 35, "Installing");

        // UseShellExecute with the runas verb lets Windows show the normal UAC prompt.
        ProcessStartInfo startInfo = new()
        {
            FileName = installerPath,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty,
            UseShellExecute = true,
            Verb = "runas"
        };

        using Process installer = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The update installer could not be started.");

        // Cancelling ends this wait with an exception but does not stop the installer process
        // itself.
        Task waitForExit = installer.WaitForExitAsync(cancellationToken);

        int displayedPercentage = 35;

        while (!waitForExit.IsCompleted)
        {
            // Each 750 ms without an exit adds 1%, so the display climbs from 35 to the 95 cap
            // after 60 ticks, about 45 seconds.
            Task completed = await Task.WhenAny(waitForExit, Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken));
            if (completed == waitForExit)
            {
                break;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Keeps the progress display moving while the installer runs, capped until it exits.
            displayedPercentage = Math.Min(95, displayedPercentage + 1);
            ReportProgress(progress, UpdateProgressStage.Installing, displayedPercentage, "Installing");
        }

        // Awaiting the wait again surfaces any cancellation or error from it before ExitCode is
        // read.
        await waitForExit;
        return installer.ExitCode;
    }

    private static void ReportProgress(
        IProgress<UpdateProgressInfo>? progress,
        UpdateProgressStage stage,
        int percentage,
        string statusText)
    {
        // A null progress makes every report a no-op, and clamping keeps out-of-range values from
        // reaching callers.
        progress?.Report(new UpdateProgressInfo(stage, Math.Clamp(percentage, 0, 100), statusText));
    }

    /// <summary>
    /// Best-effort removal: a locked file leaves the folder behind without any error being raised.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Temporary cleanup must never hide the primary update result.
        }
    }
}
