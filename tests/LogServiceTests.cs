/*
 * Checks two logging rules: Write appends lines in call order without losing earlier ones, and the
 * any-service actions reject an unsupported name before anything about it reaches the log.
 */
using System;
using System.IO;
using QUADETRA.Services;
using Xunit;

namespace QUADETRA.Tests;

public class LogServiceTests
{
    [Fact]
    public void Write_AppendsALineAndKeepsTheLinesBeforeIt()
    {
        // The Guid suffixes make each line unique, so text that earlier runs left in the shared
        // log cannot match.
        string first = $"first {Guid.NewGuid():N}";
        string second = $"second {Guid.NewGuid():N}";

        LogService.Write(first);
        LogService.Write(second);

        string[] lines = File.ReadAllLines(LogService.LogFilePath);
        int firstIndex = Array.FindIndex(lines, line => line.EndsWith(first));
        int secondIndex = Array.FindIndex(lines, line => line.EndsWith(second));
        Assert.True(firstIndex >= 0 && secondIndex > firstIndex);
    }

    [Fact]
    public void ServiceActions_RefuseAnUnsupportedNameBeforeLoggingIt()
    {
        string name = $"NotManaged{Guid.NewGuid():N}";

        Assert.Throws<InvalidOperationException>(() => ServiceHelper.StartAnyService(name));
        Assert.Throws<InvalidOperationException>(() => ServiceHelper.StopAnyService(name));
        Assert.Throws<InvalidOperationException>(() => ServiceHelper.RestartAnyService(name));

        // Also passes when no log file exists yet; otherwise the unique name must appear nowhere
        // in it.
        Assert.True(!File.Exists(LogService.LogFilePath)
            || !File.ReadAllText(LogService.LogFilePath).Contains(name));
    }
}
