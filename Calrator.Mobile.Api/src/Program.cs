/*
 * Hosts a small web API for a paired phone client. It serves static files, a downloadable CA
 * certificate with a setup page, and a health probe, plus token-gated endpoints that list
 * accounts, save camera photos, analyze listing photos and create work-in-progress records. Each
 * /api route first checks the X-Calrator-Token header against the singleton pairing service, so
 * every request shares one pairing state. Form data flows into the database service, and for
 * analysis it passes through the AI service before database post-processing. A background loop
 * polls the pairing service once a minute and stops the host once the session reports expiry.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Calrator.Mobile.Api.Services;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // AddHttpClient registers this as a typed client, so each resolution receives an
        // HttpClient from the client factory rather than a shared singleton.
        builder.Services.AddHttpClient<GeminiSmartListService>();
        builder.Services.AddSingleton<CalratorDatabaseService>();
        // Both services are singletons: one pairing state is seen by all request handlers and by
        // the expiry loop resolved further down.
        builder.Services.AddSingleton<PairingSessionService>();
        // Applies to minimal-API JSON results, so anonymous fields and result properties such as
        // Title are written in camelCase, e.g. title.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        var app = builder.Build();
        // Must run before UseStaticFiles: it only rewrites a directory request to a default file
        // such as index.html, which the static file middleware then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // No token check here or on the setup page, so a phone can fetch the certificate before it
        // has paired.
        app.MapGet("/calrator-mobile-ca.cer", (IConfiguration config) =>
        {
            // A missing setting becomes an empty string, and that takes the same 404 path as a
            // file that does not exist on disk.
            var path = (config["Calrator:RootCertificatePath"] ?? "").Trim();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Results.NotFound("Calrator Mobile HTTPS certificate is not available.");
            return Results.File(path, "application/x-x509-ca-cert", "Calrator-Mobile-Local-CA.cer");
        });

        // Returns fixed HTML whose download button points at the certificate route above.
        app.MapGet("/certificate-setup", (HttpRequest request) =>
        {
            const string html = """
<!doctype html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
  <title>Calrator Mobile HTTPS Setup</title>
  <style>
    body{margin:0;background:#eef3f8;color:#172033;font-family:-apple-system,BlinkMacSystemFont,"Segoe UI",sans-serif}
    .wrap{max-width:620px;margin:0 auto;padding:24px 16px 60px}
    .card{background:#fff;border:1px solid #d8e0ea;border-radius:18px;padding:20px;box-shadow:0 1px 0 rgba(0,0,0,.03)}
    h1{font-size:26px;margin:0 0 8px}.sub{color:#64748b;line-height:1.45}
    .step{padding:13px 0;border-top:1px solid #edf1f5;line-height:1.45}.step:first-of-type{margin-top:18px}
    .n{display:inline-flex;width:26px;height:26px;border-radius:50%;background:#2368d1;color:white;align-items:center;justify-content:center;font-weight:800;margin-right:8px}
    a.btn{display:block;background:#2368d1;color:white;text-decoration:none;text-align:center;border-radius:12px;padding:14px 16px;font-weight:800;margin:18px 0}
    .tiny{font-size:12px;color:#64748b}
  </style>
</head>
<body>
<div class="wrap"><div class="card">
  <h1>Calrator Mobile HTTPS Setup</h1>
  <div class="sub">This one-time setup lets Calrator Mobile use the live rapid camera on this phone.</div>
  <a class="btn" href="/calrator-mobile-ca.cer">Download Calrator Certificate</a>
  <div class="step"><span class="n">1</span>Tap <b>Download Calrator Certificate</b> above and allow the download.</div>
  <div class="step"><span class="n">2</span>Open <b>Settings → General → VPN &amp; Device Management</b>, open the downloaded Calrator profile/certificate, and tap <b>Install</b>.</div>
  <div class="step"><span class="n">3</span>Then go to <b>Settings → General → About → Certificate Trust Settings</b> and enable full trust for <b>Calrator Mobile Local CA</b>.</div>
  <div class="step"><span class="n">4</span>Return to Calrator Desktop, click <b>Show Mobile QR</b>, and scan the normal QR.</div>
  <p class="tiny">This certificate is local to Calrator and your local network. It is only needed once per phone unless the certificate is removed.</p>
</div></div>
</body>
</html>
""";
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Unauthenticated liveness probe that reports the current UTC time.
        app.MapGet("/health", () => Results.Ok(new { service = "Calrator Mobile", status = "ok", utc = DateTime.UtcNow }));

        app.MapGet("/api/pairing/status", (HttpRequest request, PairingSessionService pairing) =>
        {
            if (!Authorized(request, pairing)) return Results.Unauthorized();
            var state = pairing.GetState();
            // active is true only once the pairing service has recorded a first use of the
            // session.
            return Results.Ok(new { active = state.FirstUsedUtc.HasValue, firstUsedUtc = state.FirstUsedUtc, expiresUtc = state.ExpiresUtc, lastRequestUtc = state.LastRequestUtc });
        });

        app.MapGet("/api/accounts", async (HttpRequest request, CalratorDatabaseService db, PairingSessionService pairing) =>
        {
            if (!Authorized(request, pairing)) return Results.Unauthorized();
            // Any failure becomes a 500 problem response that carries the exception message.
            try { return Results.Ok(await db.GetAccountsAsync()); }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        });

        // Antiforgery is disabled on this route and the other multipart POST routes, so form posts
        // are accepted without an antiforgery token and rely only on the pairing header.
        app.MapPost("/api/camera/photo", async (HttpRequest request, CalratorDatabaseService db, PairingSessionService pairing, CancellationToken cancellationToken) =>
        {
            if (!Authorized(request, pairing)) return Results.Unauthorized();
            try
            {
                var form = await request.ReadFormAsync(cancellationToken);
                // Only the first file in the form field named photo is used. Any others are
                // ignored.
                var file = form.Files.GetFile("photo");
                if (file is null) return Results.BadRequest(new { message = "A photo is required." });
                var savedPath = await db.SaveCameraPhotoAsync(file, cancellationToken);
                // Returns only the saved file name and the name of its containing folder, never
                // the full server path.
                return Results.Ok(new { ok = true, fileName = Path.GetFileName(savedPath), folder = Path.GetFileName(Path.GetDirectoryName(savedPath)!) });
            }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        }).DisableAntiforgery();

        app.MapPost("/api/smartlist/analyze", async (HttpRequest request, GeminiSmartListService ai, CalratorDatabaseService db, PairingSessionService pairing, CancellationToken cancellationToken) =>
        {
            if (!Authorized(request, pairing)) return Results.Unauthorized();
            try
            {
                var form = await request.ReadFormAsync(cancellationToken);
                var files = form.Files.GetFiles("photos");
                // A missing or non-numeric value leaves 0. A userId of 0 still reaches
                // GetListingStyle but skips the post-processing below.
                int.TryParse(form["userId"].ToString(), out var userId);
                int.TryParse(form["accountId"].ToString(), out var accountId);
                var desktopStyle = db.GetListingStyle(userId);
                // A blank form value falls back to the desktop style for the user: Item1 for
                // titles, Item2 for descriptions.
                var titleInstructions = string.IsNullOrWhiteSpace(form["titleInstructions"].ToString()) ? desktopStyle.Item1 : form["titleInstructions"].ToString();
                var descriptionInstructions = string.IsNullOrWhiteSpace(form["descriptionInstructions"].ToString()) ? desktopStyle.Item2 : form["descriptionInstructions"].ToString();
                // At most the first four photos go to the AI service, e.g. six uploads send four.
                var sendFiles = files.Take(4).ToList();
                var result = await ai.AnalyzeAsync(sendFiles, form["hint"].ToString(), titleInstructions, descriptionInstructions, cancellationToken);
                // The three steps run in order (category enrichment, item-specific normalization,
                // then title casing) and only for a positive userId.
                if (userId > 0)
                {
                    await db.EnrichCategoryAsync(result, userId);
                    await db.NormalizeItemSpecificsAsync(result);
                    result.Title = db.ApplyDesktopTitleCasing(result.Title, userId, accountId);
                }
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        }).DisableAntiforgery();

        app.MapPost("/api/wip", async (HttpRequest request, CalratorDatabaseService db, PairingSessionService pairing, CancellationToken cancellationToken) =>
        {
            if (!Authorized(request, pairing)) return Results.Unauthorized();
            try
            {
                var form = await request.ReadFormAsync(cancellationToken);
                // Unlike the analyze route, both ids are required here: "abc", 0 or a negative
                // value returns 400 before any database work.
                if (!int.TryParse(form["userId"].ToString(), out var userId) || userId <= 0) return Results.BadRequest(new { message = "A valid userId is required." });
                if (!int.TryParse(form["accountId"].ToString(), out var accountId) || accountId <= 0) return Results.BadRequest(new { message = "A valid accountId is required." });
                // Parsed with the invariant culture, e.g. "1,234.50" gives 1234.50. A failed parse
                // is not rejected and leaves the price at 0.
                decimal.TryParse(form["price"].ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var price);
                var result = await db.CreateWipAsync(
                    userId,
                    accountId,
                    form["title"].ToString(),
                    form["description"].ToString(),
                    price,
                    form["ebayCategoryId"].ToString(),
                    form["ebayCategoryName"].ToString(),
                    form["categoryHint"].ToString(),
                    form["conditionSuggestion"].ToString(),
                    form["conditionNotes"].ToString(),
                    form["itemSpecificsJson"].ToString(),
                    form.Files.GetFiles("photos"),
                    cancellationToken);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        }).DisableAntiforgery();

        // Resolved from the root provider; as a singleton it is the same instance the request
        // handlers use.
        var pairingService = app.Services.GetRequiredService<PairingSessionService>();
        // Started without being awaited, so it runs alongside app.Run. The empty catch keeps any
        // exception from escaping the task.
        _ = Task.Run(async () =>
        {
            try
            {
                // The do-while waits a full minute before the first check, so expiry is noticed up
                // to about a minute late.
                do
                {
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
                while (!pairingService.IsExpired());
                // Requests a graceful shutdown, which lets app.Run below return.
                app.Lifetime.StopApplication();
            }
            catch
            {
            }
        });

        app.Run();
    }

    /// <summary>
    /// Passes the first X-Calrator-Token header value, or null when the header is absent.
    /// PairingSessionService makes the decision.
    /// </summary>
    internal static bool Authorized(HttpRequest request, PairingSessionService pairing)
        => pairing.Authorize(request.Headers["X-Calrator-Token"].FirstOrDefault());
}
