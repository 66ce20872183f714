/*
 * Covers the updater's rules one at a time: parsing and signature checking of update envelopes,
 * size-limited copying, download verification, counting client sessions from log lines, tailing
 * the client log across restarts, fetching the envelope, and the policy entry point. Parallel test
 * runs are turned off for the whole assembly, so tests that share Environment.ExitCode, the
 * registry and files on disk never run at the same time.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests
{
    /// <summary>
    /// Base64 of the UTF-8 bytes, used to build the payload half of a test envelope.
    /// </summary>
    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

    [Fact]
    public void ReadRefusesBadEnvelopes()
    {
        // Input without a dot separator is refused as InvalidDataException; non-base64 text before
        // the dot surfaces as the FormatException from Convert.
        Assert.Throws<InvalidDataException>(() => Update.Read("nodot"));
        Assert.Throws<FormatException>(() => Update.Read("!!!.abc"));
        // An envelope one character longer than 8192 is refused by its length alone.
        Assert.Throws<InvalidDataException>(() => Update.Read(new string('A', 8193)));
        // Newline-separated payload with a 64-character digest line, so Read gets past parsing and
        // fails only at the signature.
        var payload = "DalsaVik-Windows-x64-pilot-v1\n9.9.9\n1\n1\n" + new string('a', 64) + "\nnote\ndownload";
        // A signature of 384 zero bytes must fail with CryptographicException, so Read checks the
        // signature as well as the format.
        Assert.Throws<CryptographicException>(() => Update.Read(B64(payload) + "." + Convert.ToBase64String(new byte[384])));
    }

    [Fact]
    public void CopyBoundedStopsPastLimit()
    {
        var to = new MemoryStream();
        // Exactly as many bytes as the limit is allowed and copied whole, while one byte more
        // throws.
        Update.CopyBounded(new MemoryStream(new byte[10]), to, 10);
        Assert.Equal(10, to.Length);
        Assert.Throws<InvalidDataException>(() => Update.CopyBounded(new MemoryStream(new byte[11]), new MemoryStream(), 10));
    }

    [Fact]
    public void VerifyChecksSizeAndLowercaseDigest()
    {
        var data = new byte[] { 1, 2, 3 };
        string digest;
        // Digest is written as lowercase hex with the dashes from BitConverter removed.
        using (var sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        new Update { Size = 3, Digest = digest }.Verify(new MemoryStream(data));
        // A size mismatch (4 expected, 3 read) is InvalidDataException, while a digest mismatch is
        // CryptographicException.
        Assert.Throws<InvalidDataException>(() => new Update { Size = 4, Digest = digest }.Verify(new MemoryStream(data)));
        Assert.Throws<CryptographicException>(() => new Update { Size = 3, Digest = new string('0', 64) }.Verify(new MemoryStream(data)));
        // The same digest in uppercase is rejected, so the comparison is case-sensitive against
        // lowercase hex.
        Assert.Throws<CryptographicException>(() => new Update { Size = 3, Digest = digest.ToUpperInvariant() }.Verify(new MemoryStream(data)));
    }

    [Fact]
    public void CounterOffersFromThe31stSessionWithin30Days()
    {
        var c = new SessionCounter();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Sessions one hour apart: the first 30 do not trigger an offer and the 31st does.
        for (int i = 0; i < 30; i++) Assert.False(c.Add(start.AddHours(i)));
        Assert.True(c.Add(start.AddHours(30)));
        // Exactly 30 days after the first session every earlier session is at least 30 days older,
        // so the count drops far below 31.
        Assert.False(c.Add(start.AddDays(30).AddHours(30)));
        var r = new SessionCounter();
        var now = start.AddDays(31);
        // Entries after the non-numeric first field: one 31 days old, one a day in the future and
        // one a day old; only the day-old entry survives Restore.
        r.Restore("x," + start.Ticks + "," + now.AddDays(1).Ticks + "," + now.AddDays(-1).Ticks, now);
        Assert.Equal(1, r.Count);
    }

    [Fact]
    public void AcceptedTakesOnlyPeerInfoLines()
    {
        // Header with a microsecond timestamp and UTC offset, as the client writes it.
        const string head = "[2026-01-01 10:00:00.123456 +01:00] INFO [src";
        // Backslash and forward-slash source paths are both accepted.
        Assert.True(SessionCounter.Accepted(head + "\\client.rs:12] peer info supported_encoding: x"));
        Assert.True(SessionCounter.Accepted(head + "/client.rs:12] peer info supported_encoding: x"));
        Assert.False(SessionCounter.Accepted(head + "/client.rs:12] peer gone"));
        // A blank timestamp in the brackets is rejected, so the header must parse, not just be
        // bracketed.
        Assert.False(SessionCounter.Accepted("[" + new string(' ', 46) + "] INFO [src/client.rs:12] peer info supported_encoding: x"));
    }

    [Fact]
    public void TailStartsAtEndThenCountsAppendedLines()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "a.log"); var state = Path.Combine(dir, "s.dat");
        // Local time in the same format as the client header.
        string Line(DateTime t) { return "[" + t.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff zzz") + "] INFO [src\\client.rs:9] peer info supported_encoding: x\n"; }
        File.WriteAllText(log, "first\n");
        // A new tail on an existing log starts at its end, so the earlier line is not counted.
        Assert.Equal(0, new SessionTail(log, state).Poll());
        var text = "";
        for (int i = 0; i < 31; i++) text += Line(DateTime.UtcNow.AddSeconds(-i));
        // The trailing unterminated "[partial" is not counted.
        File.AppendAllText(log, text + "[partial");
        // A fresh tail sharing the state file resumes where the first one stopped.
        var tail = new SessionTail(log, state);
        var found = tail.Poll();
        Assert.Equal(31, tail.Counter.Count);
        // Poll returns 1 because only the 31st Add crosses the offer threshold.
        Assert.Equal(1, found);
        // Replacing the log with a shorter file makes the tail read it again from the start; the
        // new line is the 32nd session inside 30 days, so it offers again.
        File.WriteAllText(log, Line(DateTime.UtcNow));
        Assert.Equal(1, tail.Poll());
    }

    [Fact]
    public void ReadEnvelopeFetchesFromReleaseServer()
    {
        var folder = Environment.GetEnvironmentVariable("RELEASES");
        // The release server is expected to serve this file from the folder named by RELEASES.
        var file = Path.Combine(folder, "releases", "windows", "latest.odupdate");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "abc.def");
        Assert.Equal("abc.def", Program.ReadEnvelope(null));
        File.WriteAllText(file, new string('A', 8193));
        Assert.Throws<InvalidDataException>(() => Program.ReadEnvelope(null));
        File.Delete(file);
        // A missing file surfaces as WebException rather than as an empty result.
        Assert.Throws<WebException>(() => Program.ReadEnvelope(null));
    }

    [Fact]
    public void PolicyExitsZeroWithoutValidManifest()
    {
        // Preset to a nonzero value so that the assertion shows Main itself set the exit code to
        // 0.
        Environment.ExitCode = 7;
        WindowTests.OnUi(() => Program.Main(new[] { "--policy" }));
        Assert.Equal(0, Environment.ExitCode);
    }
}
