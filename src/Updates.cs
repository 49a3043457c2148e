/*
 * Reads a JSON manifest from the server, checks it strictly, and offers a release only if its
 * version is newer than the running assembly. The AppRelease that Check returns feeds Download,
 * which fetches the installer, compares its size and SHA-256 with the manifest, and saves it to a
 * new temp folder. Install then starts the saved file. Each request builds its own HttpClient with
 * TLS 1.2, no redirects, a 2-minute timeout and a 50000000-byte buffer cap that matches the size
 * limit in Parse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BoatAppNative {
    internal class AppRelease {
        public Version Version;
        public Uri Url;
        public string Hash;
        public int Size;
        public static AppRelease Parse(System.Collections.Generic.Dictionary<string, object> data) {
            var version = Data.S(data, "version"); var url = Data.S(data, "url"); var hash = Data.S(data, "sha256"); var size = Data.I(data, "size"); Version parsed; Uri uri;
            // Every check here throws the same generic error. The URL must be https on
            // Api.Server's host and default port, with no user info, query or fragment, and a path
            // that starts with the setup prefix and ends in ".exe" in any case. The hash must be
            // exactly 64 hex digits, and the size must be from 1 to 50000000.
            if (!Version.TryParse(version, out parsed) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != new Uri(Api.Server).Host || !uri.IsDefaultPort || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/static/downloads/BoatApp-Native-Setup-", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || uri.Query != "" || uri.Fragment != "" || hash.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z") || size < 1 || size > 50000000) throw new Exception("Сервер вернул некорректное описание обновления.");
            return new AppRelease { Version = parsed, Url = uri, Hash = hash, Size = size };
        }
    }
    internal static class Updates {
        public static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        /// <summary>
        /// This changes ServicePointManager for the whole process. Because redirects are off, a 3xx
        /// reply is not a success status, so GetStringAsync and GetByteArrayAsync throw instead of
        /// following it.
        /// </summary>
        static HttpClient Client() { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; var h = new HttpClientHandler { AllowAutoRedirect = false }; return new HttpClient(h) { Timeout = TimeSpan.FromMinutes(2), MaxResponseContentBufferSize = 50000000 }; }
        public static async Task<AppRelease> Check() {
            using (var client = Client()) {
                var response = await client.GetStringAsync(Api.Server + "/static/downloads/windows-update.json").ConfigureAwait(false);
                var values = (System.Collections.Generic.Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(response);
                var release = AppRelease.Parse(values);
                return release.Version > Current ? release : null;
            }
        }
        public static bool Matches(byte[] bytes, AppRelease release) {
            // The size test comes first and short-circuits, so a file of the wrong length is never
            // hashed. BitConverter gives "AB-CD-..." in upper case; removing the dashes leaves 64
            // hex digits, and the case-insensitive compare accepts a lower-case manifest hash.
            using (var sha = SHA256.Create()) return bytes.Length == release.Size && BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Equals(release.Hash, StringComparison.OrdinalIgnoreCase);
        }
        public static async Task<string> Download(AppRelease release) {
            byte[] bytes;
            using (var client = Client()) {
                bytes = await client.GetByteArrayAsync(release.Url).ConfigureAwait(false);
            }
            if (!Matches(bytes, release)) throw new Exception("Не удалось проверить файл обновления. Повторите попытку.");
            // The "N" format is 32 hex digits with no dashes, so each download gets a new empty
            // folder and never reuses an earlier file.
            var dir = Path.Combine(Path.GetTempPath(), "BoatApp-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "BoatApp-Setup.exe");
            File.WriteAllBytes(path, bytes);
            return path;
        }
        public static void Install(string path) {
            // With UseShellExecute the installer starts as a separate process, and this call
            // returns without waiting for it.
            Process.Start(new ProcessStartInfo(path, "/S /UPDATEPID=" + Process.GetCurrentProcess().Id + " /RESTART") { UseShellExecute = true });
        }
    }
}
