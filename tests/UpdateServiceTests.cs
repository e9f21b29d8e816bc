/*
 * Checks that a failed update download throws, reports only its first progress step and leaves no
 * new update folder in the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QUADETRA.Services;
using Xunit;

namespace QUADETRA.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Records each report synchronously on the calling thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context and could deliver reports after the assertions have run.
    /// </summary>
    private sealed class RecordingProgress : IProgress<UpdateProgressInfo>
    {
        public List<UpdateProgressInfo> Reports { get; } = new();

        public void Report(UpdateProgressInfo value) => Reports.Add(value);
    }

    [Fact]
    public async Task DownloadAndInstall_WhenThePackageHostCannotBeReached_ThrowsAndLeavesNoUpdateFolder()
    {
        const string pattern = "QUARILOR-Kiosk-Tools-Update-*";
        // Holds the folders that match the pattern before the call; the subset check below allows
        // no new one to appear.
        var before = new HashSet<string>(Directory.GetDirectories(Path.GetTempPath(), pattern));
        var progress = new RecordingProgress();

        await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.DownloadAndInstallAsync(progress));

        Assert.Equal(new UpdateProgressInfo(UpdateProgressStage.Downloading, 0, "Downloading"), Assert.Single(progress.Reports));
        Assert.Subset(before, new HashSet<string>(Directory.GetDirectories(Path.GetTempPath(), pattern)));
    }
}
