/*
 * Drives one direct download item through its whole transfer lifecycle and checks its status and
 * progress text after each step, then checks which saved statuses survive a restore and which
 * become Interrupted.
 */
using Xunit;
using TorrentClient.Models;

namespace TorrentClient.Tests;

public class DirectDownloadItemTests
{
    [Fact]
    public void Transfer_MovesThroughProgressPauseProcessingAndCompletion()
    {
        var item = new DirectDownloadItem(-1, "http://127.0.0.1/a.bin");
        // The total is set to 100 bytes at the start, so a report of 40 downloaded bytes reads as
        // 40.00%.
        item.BeginAllTorrentTransfer("/downloads/a.bin", 100);
        Assert.Equal(("Downloading", true), (item.Status, item.IsManagedByAllTorrent));

        item.UpdateAllTorrentProgress(40, 100, 10);
        Assert.Equal("40.00%", item.ProgressText);

        // A progress report that arrives after a pause leaves the item paused.
        item.PauseAllTorrentTransfer();
        item.UpdateAllTorrentProgress(50, 100, 10);
        Assert.Equal("Paused", item.Status);
        item.ResumeAllTorrentTransfer();
        Assert.Equal("Downloading", item.Status);

        // Reports are ignored once processing has begun.
        item.SetProcessingState();
        item.UpdateAllTorrentProgress(60, 100, 10);
        // Once processing has begun, the progress text shows 100.00% rather than the reported 60
        // of 100.
        Assert.Equal(("Processing...", "100.00%"), (item.Status, item.ProgressText));

        item.CompleteAllTorrentTransfer();
        // On completion the downloaded bytes equal the total of 100 given at the start.
        Assert.Equal(("Complete", 100L), (item.Status, item.DownloadedBytes));

        var failed = new DirectDownloadItem(-2, "http://127.0.0.1/b.bin");
        // A transfer can begin with a null total, and the failure reason is appended after
        // "Interrupted: ".
        failed.BeginAllTorrentTransfer("/downloads/b.bin", null);
        failed.FailAllTorrentTransfer("connection lost");
        Assert.Equal("Interrupted: connection lost", failed.Status);
    }

    /// <summary>
    /// Both cases restore 30 of 100 bytes: Complete is kept and reports all 100 bytes, while Paused
    /// turns into Interrupted and keeps the 30 saved bytes.
    /// </summary>
    [Theory]
    [InlineData("Complete", "Complete", 100)]
    [InlineData("Paused", "Interrupted", 30)]
    public void Restore_KeepsCompleteAndMarksEverythingElseInterrupted(string savedStatus, string expectedStatus, long expectedBytes)
    {
        var item = new DirectDownloadItem(-1, "http://127.0.0.1/a.bin");
        item.RestoreAllTorrentState("http://127.0.0.1/a.bin", "/downloads/a.bin", 30, 100, savedStatus);

        Assert.Equal((expectedStatus, expectedBytes, "/downloads/a.bin", true), (item.Status, item.DownloadedBytes, item.DestinationPath, item.IsManagedByAllTorrent));
    }
}
