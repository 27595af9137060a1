/*
 * Checks the core helpers one at a time: byte and speed formatting, URL and file name rules, JSON
 * storage, the length-prefixed frame and secret protection. Each test calls static methods
 * directly with fixed inputs, so no server or manager is involved.
 */
using System.Text;
using System.Text.Json.Nodes;
using FluxDM.Core.Ipc;
using FluxDM.Core.Util;

namespace FluxDM.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Format_picks_the_unit_and_precision()
    {
        Assert.Equal("512 B", Format.Bytes(512));
        // 1536 bytes is 1.5 KB, shown with one decimal, while an exact 150 MB shows none.
        Assert.Equal("1.5 KB", Format.Bytes(1536));
        Assert.Equal("150 MB", Format.Bytes(150L * 1024 * 1024));
        Assert.Equal("2 GB/s", Format.Speed(2.0 * 1024 * 1024 * 1024));
    }

    [Fact]
    public void UrlValidator_accepts_only_absolute_http_links_with_a_host()
    {
        Assert.True(UrlValidator.IsHttpUrl("https://example.org/a.zip"));
        // Spaces around the link are allowed, and an IP address counts as a host.
        Assert.True(UrlValidator.IsHttpUrl(" http://127.0.0.1:8080/x "));
        Assert.False(UrlValidator.IsHttpUrl("ftp://example.org/a.zip"));
        Assert.False(UrlValidator.IsHttpUrl("example.org/a.zip"));
        Assert.False(UrlValidator.IsHttpUrl("file:///etc/passwd"));
        Assert.False(UrlValidator.IsHttpUrl(null));
    }

    [Fact]
    public void FileNameHelper_makes_safe_names_and_categories()
    {
        Assert.Equal("a_b_c.txt", FileNameHelper.Sanitize("a/b:c.txt"));
        // A reserved device name keeps its text but gains a leading underscore. A name made only
        // of dots and spaces falls back to download.
        Assert.Equal("_CON.txt", FileNameHelper.Sanitize("CON.txt"));
        Assert.Equal("download", FileNameHelper.Sanitize(" ..."));
        // FromTitle trims both ends, collapses the double space, turns the tab into a space and
        // turns the question mark into an underscore.
        Assert.Equal("My Clip_ Part 1", FileNameHelper.FromTitle("  My  Clip?\tPart 1 "));
        // Extension matching ignores case.
        Assert.Equal("Video", FileNameHelper.CategoryFor("x.MKV"));
        Assert.Equal("Music", FileNameHelper.CategoryFor("x.mp3"));
        Assert.Equal("Compressed", FileNameHelper.CategoryFor("x.7z"));
        Assert.Equal("Other", FileNameHelper.CategoryFor("noext"));
        Assert.True(FileNameHelper.IsValidDirectory(Path.GetTempPath()));
        Assert.False(FileNameHelper.IsValidDirectory("relative/dir"));
        Assert.False(FileNameHelper.IsValidDirectory(""));
    }

    private sealed class Sample { public string Name { get; set; } = ""; public List<int> Values { get; set; } = new(); }

    [Fact]
    public void JsonStore_round_trips_and_gives_null_for_missing_or_broken_files()
    {
        var dir = TestEnvironment.NewFolder();
        var path = Path.Combine(dir, "sub", "s.json");
        // The sub folder does not exist yet, so Save must create it.
        JsonStore.Save(path, new Sample { Name = "n", Values = [1, 2] });
        var back = JsonStore.Load<Sample>(path)!;
        Assert.Equal("n", back.Name);
        Assert.Equal([1, 2], back.Values);

        // A missing file and unparsable text both load as null rather than throwing.
        Assert.Null(JsonStore.Load<Sample>(Path.Combine(dir, "missing.json")));
        File.WriteAllText(path, "{ not json");
        Assert.Null(JsonStore.Load<Sample>(path));
    }

    [Fact]
    public async Task Frame_round_trips_ends_cleanly_and_throws_on_a_cut_frame()
    {
        var ms = new MemoryStream();
        await Frame.WriteAsync(ms, new JsonObject { ["type"] = "ping", ["n"] = 1 }, default);
        // The first 4 bytes hold the body length, read in the machine's byte order, so the stream
        // is that length plus 4.
        Assert.Equal(ms.Length - 4, BitConverter.ToInt32(ms.ToArray(), 0));
        ms.Position = 0;
        var read = await Frame.ReadAsync(ms, default);
        Assert.Equal("ping", read!["type"]!.GetValue<string>());
        // At the end of the stream, with no bytes of a new header, reading gives null.
        Assert.Null(await Frame.ReadRawAsync(ms, default));

        // The header promises 10 bytes but only the 4 bytes of {"a" follow, so the read must
        // throw.
        var cut = new MemoryStream([10, 0, 0, 0, .. Encoding.UTF8.GetBytes("{\"a\"")]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadRawAsync(cut, default));
    }

    [Fact]
    public void SecretProtector_round_trips_and_hides_the_text()
    {
        var secret = SecretProtector.Protect("session=abc; id=42")!;
        Assert.DoesNotContain("abc", secret);
        Assert.Equal("session=abc; id=42", SecretProtector.Unprotect(secret));
        Assert.Null(SecretProtector.Protect(null));
        // Text that was never protected unprotects to null rather than throwing.
        Assert.Null(SecretProtector.Unprotect("not-a-secret"));
    }
}
