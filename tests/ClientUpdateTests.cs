/*
 * Tests ClientUpdate against the fixture's update feed. A manifest whose signature does not verify
 * and an empty feed must each fail with their own exception and message. A download whose SHA-256
 * differs from the release must fail and leave the target folder empty, while the real release is
 * saved under one fixed name. IsInstalled must accept a folder only when the current user's
 * Uninstall key points at it and the folder holds Uninstall.exe.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Alvito.Tests {
  /// <summary>
  /// Every class in the "client" collection shares one LobbyService, and xUnit runs those classes
  /// one after another, so the feed contents set by Publish and the process-wide environment
  /// variables never change under a running test.
  /// </summary>
  [Collection("client")]
  public class ClientUpdateTests {
    readonly LobbyService service;

    public ClientUpdateTests(LobbyService service) { this.service = service; }

    // Answers every request with one manifest, as a feed that was tampered with would.
    sealed class Manifest : HttpMessageHandler {
      readonly string json;
      public Manifest(string json) { this.json = json; }
      /// <summary>
      /// The request is never read, so the manifest URL and any installer URL all get this same
      /// JSON with status 200.
      /// </summary>
      protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
      }
    }

    [Fact]
    public async Task CheckRefusesAnUnverifiedManifestAndAnEmptyFeed() {
      // The manifest is well formed, with a 64-character hex hash and a base64 signature of zero
      // bytes, so the refusal has to come from the signature check rather than from parsing.
      string forged = "{\"version\":\"2.0.0.0\",\"length\":16,\"sha256\":\"" + new string('a', 64) +
        "\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";
      using (var updater = new ClientUpdate(new Manifest(forged)))
        Assert.Equal("更新签名无法验证。", (await Assert.ThrowsAsync<InvalidDataException>(updater.CheckAsync)).Message);
      // This deletes every installer, so the service answers the manifest request with 404, which
      // the parameterless updater below must report as "no update published".
      service.Publish(null, null);
      using (var updater = new ClientUpdate())
        Assert.Equal("官网暂未发布在线更新。", (await Assert.ThrowsAsync<InvalidOperationException>(updater.CheckAsync)).Message);
    }

    [Fact]
    public async Task DownloadKeepsOnlyAnInstallerThatMatchesTheRelease() {
      // The byte cast wraps past 255, so the 3000 bytes repeat 0 to 255 instead of being one
      // value.
      byte[] installer = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
      service.Publish("2.0.0.0", installer);
      string folder = LobbyService.Folder();
      using (var updater = new ClientUpdate()) {
        UpdateRelease release = await updater.CheckAsync();
        Assert.Equal(new Version(2, 0, 0, 0), release.Version);
        // Only the hash differs from the signed release, so the download itself must be refused,
        // and the next assertion requires it to leave no file behind.
        var other = new UpdateRelease(release.Version, release.Length, new string('0', 64));
        Assert.Equal("更新安装包校验失败。",
          (await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(other, folder))).Message);
        Assert.Empty(Directory.GetFiles(folder));
        // The matching release is written as alrevan-update.exe in the given folder, and its bytes
        // must equal the published installer.
        Assert.Equal(Path.Combine(folder, "alrevan-update.exe"), await updater.DownloadAsync(release, folder));
        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(folder, "alrevan-update.exe")));
      }
      Directory.Delete(folder, true);
    }

    [Fact]
    public void InstalledOnlyAtTheUninstallKeysFolderWithItsUninstaller() {
      const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlrevanEsports";
      string folder = LobbyService.Folder(), other = LobbyService.Folder();
      // The unregistered folder gets an Uninstall.exe first, so the last assertion can fail only
      // because of where the key points.
      File.WriteAllBytes(Path.Combine(other, "Uninstall.exe"), new byte[1]);
      // InstallLocation ends with a separator that the folder passed to IsInstalled lacks, so the
      // two must still be taken as the same folder.
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Uninstall)) key.SetValue("InstallLocation", folder + "/");
      try {
        // The key points here, but Uninstall.exe is not yet present.
        Assert.False(ClientUpdate.IsInstalled(folder));
        File.WriteAllBytes(Path.Combine(folder, "Uninstall.exe"), new byte[1]);
        Assert.True(ClientUpdate.IsInstalled(folder));
        Assert.False(ClientUpdate.IsInstalled(other));
      } finally {
        // Cleanup runs even after a failed assertion, so no Uninstall key is left in the current
        // user's registry for later runs.
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall);
        Directory.Delete(folder, true);
        Directory.Delete(other, true);
      }
    }
  }
}
