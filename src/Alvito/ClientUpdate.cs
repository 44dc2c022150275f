/*
 * Checks an update feed for a signed release manifest, downloads the matching Windows installer,
 * verifies it and launches it silently. CheckAsync fetches windows-x64.json and hands its text to
 * ReadRelease. ReadRelease validates the fields and checks an RSA signature over them against an
 * embedded public key, then returns an UpdateRelease. DownloadAsync uses that release's version,
 * length and hash to fetch and verify the installer before renaming it into place. One HttpClient
 * serves both requests until Dispose, and IsInstalled and StartInstaller work against the registry
 * and the install folder.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using static System.Net.Http.HttpCompletionOption;

namespace Alvito
{
    /// <summary>
    /// Holds the version, byte length and lowercase hex SHA-256 of an installer, as read from a
    /// manifest whose signature ReadRelease has checked.
    /// </summary>
    sealed class UpdateRelease
    {
        internal readonly Version Version;
        internal readonly int Length;
        internal readonly string Sha256;

        internal UpdateRelease(Version version, int length, string sha256)
        {
            Version = version;
            Length = length;
            Sha256 = sha256;
        }
    }

    sealed class ClientUpdate : IDisposable
    {
        /// <summary>
        /// Ends with a slash because file names are appended to the feed by plain concatenation.
        /// </summary>
        const string PublicFeed = "https://client-updates.example/updates/";
        const string PublicKeyResource = "Alvito.Client.UpdatePublicKey.xml";
        const string InstallerRegistryKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlrevanEsports";
        /// <summary>
        /// The manifest may be at most 16384 bytes, and the installer at most 100 × 1024 × 1024 =
        /// 104857600 bytes.
        /// </summary>
        const int ManifestLimit = 16384;
        const int InstallerLimit = 100 * 1024 * 1024;

        /// <summary>
        /// The environment variable is read on each access; when it is set, its value replaces the
        /// public feed and must end with a separator for the same reason.
        /// </summary>
        static string Feed
        {
            get { return Environment.GetEnvironmentVariable("ALVITO_UPDATE_FEED") ?? PublicFeed; }
        }

        /// <summary>
        /// The 15-second token bounds both the header wait and the body copy. A 404 becomes
        /// InvalidOperationException, while other failure codes throw from EnsureSuccessStatusCode.
        /// </summary>
        internal async Task<UpdateRelease> CheckAsync()
        {
            using (CancellationTokenSource cancellation =
                new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            using (HttpResponseMessage response = await http.GetAsync(
                Feed + "windows-x64.json", ResponseHeadersRead, cancellation.Token))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new InvalidOperationException("官网暂未发布在线更新。");
                }
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (MemoryStream buffer = new MemoryStream())
                {
                    await CopyLimitedAsync(input, buffer, ManifestLimit,
                        cancellation.Token);
                    return ReadRelease(Encoding.UTF8.GetString(buffer.ToArray()));
                }
            }
        }

        static UpdateRelease ReadRelease(string json)
        {
            Dictionary<string, object> value =
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            object versionValue, lengthValue, sha256Value, signatureValue;
            Version version;
            if (value == null || !value.TryGetValue("version", out versionValue)
                || !Version.TryParse(versionValue as string, out version)
                || version.Revision < 0 || version.ToString(4) != (string)versionValue
                || !value.TryGetValue("length", out lengthValue)
                || !(lengthValue is int) || (int)lengthValue < 1
                || (int)lengthValue > InstallerLimit
                || !value.TryGetValue("sha256", out sha256Value)
                || !(sha256Value is string)
                || !Regex.IsMatch((string)sha256Value, @"\A[0-9a-f]{64}\z")
                || !value.TryGetValue("signature", out signatureValue)
                || !(signatureValue is string))
            {
                throw new InvalidDataException("更新信息格式无效。");
            }

            string unsigned = version.ToString(4) + "\n" +
                ((int)lengthValue).ToString(CultureInfo.InvariantCulture) + "\n" +
                (string)sha256Value + "\n";
            using (Stream keyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                PublicKeyResource))
            using (StreamReader keyText = new StreamReader(keyStream))
            using (RSACng key = new RSACng())
            {
                key.FromXmlString(keyText.ReadToEnd());
                // A signature that is not valid Base64 throws FormatException from Convert rather
                // than InvalidDataException.
                if (!key.VerifyData(Encoding.UTF8.GetBytes(unsigned),
                    Convert.FromBase64String((string)signatureValue),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new InvalidDataException("更新签名无法验证。");
                }
            }

            return new UpdateRelease(version, (int)lengthValue, (string)sha256Value);
        }

        internal async Task<string> DownloadAsync(
            UpdateRelease release, string directory)
        {
            Directory.CreateDirectory(directory);
            // The download goes to a .part file and reaches the .exe name only after verification,
            // so a failed download never leaves a partial file under the final name.
            string temporary = Path.Combine(directory, "alrevan-update.part");
            string target = Path.Combine(directory, "alrevan-update.exe");
            try
            {
                // Two minutes cover the whole request, including the body copy.
                using (CancellationTokenSource cancellation =
                    new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                using (HttpResponseMessage response = await http.GetAsync(
                    Feed + "alrevan-windows-x64-" + release.Version.ToString(4) + ".exe",
                    ResponseHeadersRead, cancellation.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(temporary,
                        FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        // The copy aborts once more than release.Length bytes arrive; a shorter
                        // body is caught by the length test below.
                        await CopyLimitedAsync(input, output, release.Length,
                            cancellation.Token);
                        // The hash is computed from the current position, so the stream is rewound
                        // first; this is why the file is opened with ReadWrite.
                        output.Position = 0;
                        string actual = BitConverter.ToString(sha256.ComputeHash(output))
                            .Replace("-", string.Empty).ToLowerInvariant();
                        if (output.Length != release.Length || actual != release.Sha256)
                        {
                            throw new InvalidDataException("更新安装包校验失败。");
                        }
                    }
                }
                // File.Move fails when the destination exists, so an earlier installer is deleted
                // first; File.Delete does not throw for a missing file.
                File.Delete(target);
                File.Move(temporary, target);
                return target;
            }
            finally
            {
                // After a successful move the .part file is gone and this is a no-op; on failure
                // it removes the partial download.
                File.Delete(temporary);
            }
        }

        /// <summary>
        /// Uses output.Length as the running count, so output must start empty and support Length.
        /// With limit 100 and 90 bytes written, a read of 20 throws before anything is written.
        /// </summary>
        static async Task CopyLimitedAsync(Stream input, Stream output,
            int limit, CancellationToken token)
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
            {
                if (output.Length + read > limit)
                {
                    throw new InvalidDataException("更新文件大小超出预期。");
                }
                await output.WriteAsync(buffer, 0, read, token);
            }
        }

        /// <summary>
        /// Compares the registry InstallLocation with folder ignoring case and trailing slashes, so
        /// "C:\Games\App\" matches "c:\games\app". It also requires Uninstall.exe in the folder.
        /// </summary>
        internal static bool IsInstalled(string folder)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallerRegistryKey))
            {
                string installed = key == null ? null : key.GetValue("InstallLocation") as string;
                return !string.IsNullOrWhiteSpace(installed) &&
                    string.Equals(installed.TrimEnd('\\', '/'),
                        folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(Path.Combine(folder, "Uninstall.exe"));
            }
        }

        /// <summary>
        /// Runs the installer with /S, this process's id and /D= followed by the unquoted folder,
        /// placed last. It returns without waiting for the installer.
        /// </summary>
        internal static void StartInstaller(string installer, string installFolder)
        {
            using (Process current = Process.GetCurrentProcess())
            using (Process process = Process.Start(new ProcessStartInfo(
                installer,
                "/S /LEYUUPDATEPID=" + current.Id.ToString(CultureInfo.InvariantCulture) +
                " /D=" + installFolder)
            { UseShellExecute = false, WorkingDirectory = System.Windows.Forms.Application.StartupPath }))
            {
                // Process.Start may return null when no new process is started, which is reported
                // as IOException.
                if (process == null)
                {
                    throw new IOException("无法开始安装更新。");
                }
            }
        }

        readonly HttpClient http;

        /// <summary>
        /// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode. Cookies are
        /// off, and only TLS 1.2 is allowed.
        /// </summary>
        internal ClientUpdate() : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            SslProtocols = SslProtocols.Tls12
        })
        {
        }

        /// <summary>
        /// HttpClient disposes this handler together with itself when Dispose is called.
        /// </summary>
        internal ClientUpdate(HttpMessageHandler handler)
        {
            http = new HttpClient(handler);
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
