/*
 * Tests that log collection for support takes only the known, non-empty log files, scrubs the
 * user's name, and keeps just the tail of a large file behind a cut marker.
 */
using System.Text;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Core.Tests;

/// <summary>Log collection for support: which files, how much of each, and what is scrubbed.</summary>
public class LogUploadTests
{
    [Fact]
    public void CollectsScrubbedTailsOfTheKnownLogs()
    {
        using var dir = new TempDir();
        // The path segment after Users is replaced however it is spelled, while the bare name is
        // replaced only as a whole word, so xanasouza stays.
        dir.Write("cyvevio.log", "loaded C:\\Users\\Ana Souza\\Videos\\rain.mp4 and c:/users/anasouza/x\nanasouza logged in; xanasouza stays\n");
        // This file is known but empty, so it is left out.
        dir.Write("screensaver.log", "");
        dir.Write("other.log", "not collected");
        var big = new StringBuilder();
        // Each line is 19 bytes, and the file grows past 700,000 bytes, so it must be cut.
        for (var i = 0; big.Length < 700_000; i++) big.Append($"line {i:D6} by bob\n");
        dir.Write("cyvevio.previous.log", big.ToString());

        var files = LogUpload.Collect(dir.Path, "AnaSouza");

        Assert.Equal(["cyvevio.log", "cyvevio.previous.log"], files.Keys.Order());
        Assert.Equal("loaded C:\\Users\\…\\Videos\\rain.mp4 and c:/users/…/x\n… logged in; xanasouza stays\n", files["cyvevio.log"]);

        var tail = files["cyvevio.previous.log"];
        var marker = tail[..(tail.IndexOf('\n') + 1)];
        // The marker states how many leading bytes were dropped. The cut falls just after a
        // newline, and what remains is at most MaxBytes and within 20 bytes of it.
        var dropped = int.Parse(marker["[cut: first ".Length..marker.IndexOf(' ', "[cut: first ".Length)]);
        Assert.Equal($"[cut: first {dropped} bytes dropped]\n", marker);
        Assert.Equal('\n', big[dropped - 1]);
        Assert.Equal(big.ToString()[dropped..], tail[marker.Length..]);
        Assert.InRange(big.Length - dropped, LogUpload.MaxBytes - 20, LogUpload.MaxBytes);
    }

    /// <summary>
    /// With a three-letter name only the Users path segment is scrubbed, and "bob" elsewhere is
    /// left as it is.
    /// </summary>
    [Fact]
    public void ShortUserNamesAreLeftAlone() =>
        Assert.Equal("bob ran D:\\Users\\…", LogUpload.Scrub("bob ran D:\\Users\\bob", "bob"));
}
