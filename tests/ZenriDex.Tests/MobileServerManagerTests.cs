using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenriDex;

namespace ZenriDex.Tests
{
    [CollectionDefinition("MobileServerManager", DisableParallelization = true)]
    public class MobileServerManagerCollection
    {
    }

    /// <summary>
    /// Starts the real mobile API (the Mobile\ folder the desktop build places beside its output)
    /// and talks to it on 127.0.0.1 only. On Linux %LOCALAPPDATA% is $XDG_DATA_HOME, so the
    /// certificates, pairing state and settings.json go to a temp folder; the collection runs
    /// alone because that variable is process-wide.
    /// </summary>
    [Collection("MobileServerManager")]
    public class MobileServerManagerTests : IDisposable
    {
        private readonly string _temp;
        private readonly string _oldDataHome;
        private readonly byte[] _oldSettings;

        public MobileServerManagerTests()
        {
            _temp = Path.Combine(Path.GetTempPath(), "calrator-mobile-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_temp);
            _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // GetFolderPath returns "" for a folder that does not exist, so it is created first.
            Directory.CreateDirectory(Path.Combine(_temp, "data"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_temp, "data"));

            // Where the variable has no effect (Windows), the user's own settings.json is put back.
            var settings = Path.Combine(MobileServerManager.DataFolder, "settings.json");
            _oldSettings = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
        }

        public void Dispose()
        {
            MobileServerManager.Instance.Stop();

            var settings = Path.Combine(MobileServerManager.DataFolder, "settings.json");
            if (_oldSettings != null)
                File.WriteAllBytes(settings, _oldSettings);
            else if (File.Exists(settings))
                File.Delete(settings);

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            try { Directory.Delete(_temp, true); }
            catch (IOException) { }
        }

        [Fact]
        public async Task Session_token_is_accepted_and_first_use_is_read_back()
        {
            var manager = MobileServerManager.Instance;
            var session = await manager.EnsureStartedAsync(false);

            Assert.True(manager.IsRunning);
            Assert.True(session.ServerRunning);
            Assert.EndsWith("/?token=" + session.Token, session.Url);
            Assert.StartsWith("https://", session.CertificateSetupUrl);
            Assert.Null(manager.ReadPairingState());
            Assert.Same(session, await manager.EnsureStartedAsync(false));

            var port = new Uri(session.Url).Port;
            using (var client = CreateClient())
            {
                // The QR's address, as the phone opens it, with only the host swapped for 127.0.0.1.
                var page = await client.GetAsync("https://127.0.0.1:" + port + new Uri(session.Url).PathAndQuery);
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);

                var denied = await client.GetAsync("https://127.0.0.1:" + port + "/api/pairing/status");
                Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);

                client.DefaultRequestHeaders.Add("X-Calrator-Token", session.Token);
                var response = await client.GetAsync("https://127.0.0.1:" + port + "/api/pairing/status");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.True((bool)JObject.Parse(await response.Content.ReadAsStringAsync())["active"]);

                var ca = await client.GetByteArrayAsync("https://127.0.0.1:" + port + "/calrator-mobile-ca.cer");
                Assert.Equal(File.ReadAllBytes(MobileServerManager.RootCertificateFile), ca);
            }

            var state = manager.ReadPairingState();
            Assert.NotNull(state);
            Assert.Equal(session.Token, state.Token);
            Assert.NotNull(state.FirstUsedUtc);
            Assert.Equal(state.FirstUsedUtc.Value.AddHours(24), state.ExpiresUtc);

            // A phone has connected, so closing the dialog leaves the server running.
            manager.StopIfNeverConnected();
            Assert.True(manager.IsRunning);

            manager.Stop();
            Assert.False(manager.IsRunning);
        }

        [Fact]
        public async Task Camera_photo_is_saved_under_the_mobile_upload_root()
        {
            var manager = MobileServerManager.Instance;
            var firstFolder = Path.Combine(_temp, "uploads-1");
            manager.SetMobileUploadRoot(firstFolder);
            Assert.Equal(firstFolder, manager.GetMobileUploadRoot());

            var session = await manager.GenerateNewSessionAsync();
            var port = new Uri(session.Url).Port;

            using (var client = CreateClient())
            {
                client.DefaultRequestHeaders.Add("X-Calrator-Token", session.Token);
                await PostPhotoAndAssertSavedAsync(client, port, firstFolder);

                // The API reads settings.json again on every save, so a new folder applies even
                // before the dialog restarts the server.
                var secondFolder = Path.Combine(_temp, "uploads-2");
                manager.SetMobileUploadRoot(secondFolder);
                await PostPhotoAndAssertSavedAsync(client, port, secondFolder);
            }

            manager.Stop();
            Assert.False(manager.IsRunning);
        }

        private static async Task PostPhotoAndAssertSavedAsync(HttpClient client, int port, string folder)
        {
            var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9 };
            using (var form = new MultipartFormDataContent())
            {
                var photo = new ByteArrayContent(bytes);
                photo.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                form.Add(photo, "photo", "photo.jpg");

                var response = await client.PostAsync("https://127.0.0.1:" + port + "/api/camera/photo", form);
                var body = await response.Content.ReadAsStringAsync();
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);

                var reply = JObject.Parse(body);
                var saved = Path.Combine(folder, (string)reply["folder"], (string)reply["fileName"]);
                Assert.True(File.Exists(saved), saved);
                Assert.Equal(bytes, File.ReadAllBytes(saved));
            }
        }

        /// <summary>
        /// Trusts the server only as a phone that installed the manager's root would: the chain
        /// must end at "Calrator Mobile Local CA" and 127.0.0.1 must be in the certificate.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                {
                    if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 || certificate == null)
                        return false;

                    using (var root = X509CertificateLoader.LoadCertificateFromFile(MobileServerManager.RootCertificateFile))
                    using (var custom = new X509Chain())
                    {
                        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        custom.ChainPolicy.CustomTrustStore.Add(root);
                        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        return custom.Build(certificate);
                    }
                }
            };
            return new HttpClient(handler);
        }
    }
}
