using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// Each test builds its own host from the real Program; running them one at a time keeps the
// in-process Gemini stand-in apart from the factory's host start-up.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calrator.Mobile.Api.Tests;

public sealed class EndpointTests : IDisposable
{
    private const string Token = "phone-token";
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory and
    /// factory and sees no files from another test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calrator-api-tests-").FullName;
    private readonly WebApplicationFactory<Program> _factory = new();

    public void Dispose()
    {
        // The factory is disposed first so its hosts are stopped before the directory they write
        // into is deleted.
        _factory.Dispose();
        Directory.Delete(_dir, true);
    }

    private HttpClient Client(params (string Key, string Value)[] settings)
    {
        var client = _factory.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Calrator:PairingToken", Token);
            builder.UseSetting("Calrator:PairingStateFile", Path.Combine(_dir, "pairing-state.json"));
            builder.UseSetting("Calrator:UploadRoot", Path.Combine(_dir, "uploads"));
            // Extra settings are applied after the defaults, so a test can add keys such as
            // RootCertificatePath or the Gemini settings, or override a default.
            foreach (var (key, value) in settings) builder.UseSetting(key, value);
        }).CreateClient();
        // Every request is authorized unless a test removes this header, as the pairing-status
        // test does.
        client.DefaultRequestHeaders.Add("X-Calrator-Token", Token);
        return client;
    }

    private static MultipartFormDataContent Form(string fileField, int files, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        for (var i = 1; i <= files; i++)
        {
            // Each file is the JPEG start and end markers with the file's number between them, so
            // the files differ; photo1 is FF D8 01 FF D9.
            var file = new ByteArrayContent([0xFF, 0xD8, (byte)i, 0xFF, 0xD9]);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(file, fileField, $"photo{i}.jpg");
        }
        // With files set to 0, the form carries only text fields, which is how the tests reach the
        // no-photo errors.
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Health_reports_ok()
    {
        var response = await Client().GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("ok", (await Json(response)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Certificate_setup_page_links_the_certificate()
    {
        var response = await Client().GetAsync("/certificate-setup");

        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("href=\"/calrator-mobile-ca.cer\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Certificate_download_is_404_when_unset_and_the_file_when_set()
    {
        // The first host has no RootCertificatePath and answers 404; a second host is built with
        // the path set and must return the written bytes.
        Assert.Equal(HttpStatusCode.NotFound, (await Client().GetAsync("/calrator-mobile-ca.cer")).StatusCode);

        var cer = Path.Combine(_dir, "ca.cer");
        File.WriteAllBytes(cer, [0x30, 0x82, 0x01]);
        var response = await Client(("Calrator:RootCertificatePath", cer)).GetAsync("/calrator-mobile-ca.cer");

        Assert.Equal("application/x-x509-ca-cert", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal([0x30, 0x82, 0x01], await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Pairing_status_needs_the_token_and_is_active_after_first_use()
    {
        var client = Client();
        // Removing the header makes the status call unauthorized; putting it back makes the next
        // call the first use, which starts the window checked below.
        client.DefaultRequestHeaders.Remove("X-Calrator-Token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/pairing/status")).StatusCode);

        client.DefaultRequestHeaders.Add("X-Calrator-Token", Token);
        var status = await Json(await client.GetAsync("/api/pairing/status"));

        Assert.True(status.GetProperty("active").GetBoolean());
        Assert.Equal(status.GetProperty("firstUsedUtc").GetDateTime().AddHours(24), status.GetProperty("expiresUtc").GetDateTime());
    }

    [Fact]
    public async Task Camera_photo_is_saved_as_the_next_number_in_todays_folder_and_needs_a_photo()
    {
        var client = Client();
        // The folder name is month, day and year with no leading zeros, formatted with the
        // invariant culture.
        var day = DateTime.Now.ToString("M-d-yyyy", CultureInfo.InvariantCulture);

        await client.PostAsync("/api/camera/photo", Form("photo", 1));
        var second = await Json(await client.PostAsync("/api/camera/photo", Form("photo", 1)));

        Assert.Equal("2.jpg", second.GetProperty("fileName").GetString());
        Assert.Equal(day, second.GetProperty("folder").GetString());
        // Both uploads sent photo1, so the saved 2.jpg must hold FF D8 01 FF D9.
        Assert.Equal([0xFF, 0xD8, 1, 0xFF, 0xD9], File.ReadAllBytes(Path.Combine(_dir, "uploads", day, "2.jpg")));

        var none = await client.PostAsync("/api/camera/photo", Form("photo", 0, ("note", "no file")));
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        Assert.Equal("A photo is required.", (await Json(none)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Analyze_returns_the_analysis_from_the_gemini_stand_in_and_needs_a_photo()
    {
        // Port 0 lets the OS choose a free port; Urls.Single reads the bound address after
        // StartAsync, and await using stops the host when the test ends.
        await using var standIn = GeminiStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await standIn.StartAsync();
        var client = Client(("Gemini:BaseUrl", standIn.Urls.Single()), ("Gemini:ApiKey", "test-key"));

        var response = await client.PostAsync("/api/smartlist/analyze", Form("photos", 2,
            ("userId", "0"), ("accountId", "0"), ("hint", "1969 Life magazine Apollo 11"), ("titleInstructions", ""), ("descriptionInstructions", "")));
        var analysis = await Json(response);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("1969 Life magazine Apollo 11", analysis.GetProperty("title").GetString());
        Assert.Equal("1969", analysis.GetProperty("date").GetString());
        Assert.Contains("2 photos (image/jpeg)", analysis.GetProperty("reviewNotes").GetString());

        var none = await client.PostAsync("/api/smartlist/analyze", Form("photos", 0, ("hint", "no photos")));
        // With no photos the API answers 500 and puts the message in the problem detail, not in
        // message.
        Assert.Equal(HttpStatusCode.InternalServerError, none.StatusCode);
        Assert.Equal("Add at least one photo.", (await Json(none)).GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Wip_needs_a_user_id()
    {
        // The form has an accountId and a title but no userId, which must give a 400 before any
        // photo is handled.
        var response = await Client().PostAsync("/api/wip", Form("photos", 1, ("accountId", "1"), ("title", "Draft")));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("A valid userId is required.", (await Json(response)).GetProperty("message").GetString());
    }
}
