/*
 * Tests the update service against manifests and an installer served by a local TestServer. Each
 * test builds a service through a helper that publishes a JSON manifest and records every status
 * message and update offer into lists, which the assertions then read. xUnit creates a fresh
 * instance of the class for each test, so the lists and the server start empty every time, and
 * Dispose stops the server.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FluxDM.Core;
using FluxDM.Core.Engine;
using FluxDM.Core.Update;

namespace FluxDM.Tests;

public class UpdateTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly List<string> _status = new();
    /// <summary>
    /// Each offer is stored with the flag that says the running version is below the manifest's
    /// minimum.
    /// </summary>
    private readonly List<(UpdateManifest Manifest, bool TooOld)> _offers = new();

    /// <summary>
    /// Serves the manifest at a path unique to the version, so several services in one test read
    /// different manifests from the same server. When minimum is null, the manifest gets a null
    /// minimumVersion.
    /// </summary>
    private UpdateService Service(string version, string? minimum = null)
    {
        var manifest = new JsonObject
        {
            ["product"] = "DortaNo", ["version"] = version, ["minimumVersion"] = minimum,
            ["notes"] = new JsonObject { ["en"] = "Fixes", ["ar"] = "إصلاحات" },
        };
        var service = new UpdateService(_server.Add($"/update-{version}.json", System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString()), "application/json"));
        service.StatusChanged += _status.Add;
        service.UpdateAvailable += (m, tooOld) => _offers.Add((m, tooOld));
        return service;
    }

    [Fact]
    public async Task A_newer_version_is_offered_and_the_current_one_is_not()
    {
        await Service(AppInfo.Version).CheckAsync(manual: false);
        Assert.Empty(_offers);
        Assert.Equal($"DortaNo {AppInfo.Version} is up to date.", _status[^1]);

        // 90.1.0 is expected to be newer than AppInfo.Version, so this is the only check in the
        // test that produces an offer.
        await Service("90.1.0").CheckAsync(manual: false);
        var (manifest, tooOld) = Assert.Single(_offers);
        Assert.False(tooOld);
        Assert.Equal("إصلاحات", manifest.NotesFor("ar"));
        // A language with no notes falls back to the English text.
        Assert.Equal("Fixes", manifest.NotesFor("fr"));
    }

    [Fact]
    public async Task A_skipped_version_is_offered_to_a_manual_check_only()
    {
        var service = Service("91.0.0");
        // Skipping is keyed by version, so a manifest with only Version set is enough.
        service.Skip(new UpdateManifest { Version = "91.0.0" });
        await service.CheckAsync(manual: false);
        Assert.Empty(_offers);
        await service.CheckAsync(manual: true);
        Assert.Single(_offers);
    }

    [Fact]
    public async Task A_version_below_the_minimum_is_too_old()
    {
        // The running version is expected to be below 50.0, so the offer arrives with TooOld set.
        await Service("92.0.0", minimum: "50.0").CheckAsync(manual: false);
        Assert.True(Assert.Single(_offers).TooOld);
    }

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task The_installer_is_downloaded_with_progress_and_refused_when_its_hash_is_wrong()
    {
        var installer = TestServer.RandomBytes(600 * 1024);
        var manifest = new UpdateManifest
        {
            Version = "93.0.0", InstallerUrl = _server.Add("/setup.exe", installer), Size = installer.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(installer.Reverse().ToArray())),
        };
        var progress = new Recorder();
        // InstallAsync works from the manifest passed in, so the service's own manifest URL is not
        // needed here.
        var error = await Assert.ThrowsAsync<DownloadException>(() => new UpdateService("unused").InstallAsync(manifest, progress, default));
        Assert.Equal("The installer failed its integrity check (SHA-256) and was deleted.", error.Message);
        Assert.True(progress.Values.Count > 3);
        // Comparing the values with a sorted copy checks that the reported progress never goes
        // down.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(100, progress.Values[^1]);
        Assert.Empty(Directory.GetFiles(Path.Combine(AppPaths.DataDir, "updates")));
    }

    public void Dispose() => _server.Dispose();
}
