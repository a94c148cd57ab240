/*
 * Sends up to four seller photos and a built text prompt to the Gemini generateContent endpoint
 * and turns the structured JSON reply into a SmartListAnalysis. AnalyzeAsync checks the input and
 * configuration, inlines each photo as base64 with a MIME type from NormalizeMime, appends the
 * BuildPrompt text, and attaches a response schema so the reply has fixed fields. The request is
 * tried up to four times, waiting 1, 3 and 6 seconds after timeouts, network failures and busy
 * status codes. The first candidate's text is deserialized, then its title, item specifics and
 * confidence are tidied before it is returned.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrator.Mobile.Api.Models;

namespace Calrator.Mobile.Api.Services;

public sealed class GeminiSmartListService
{
    private readonly HttpClient _http;
    private readonly IConfiguration _config;

    /// <summary>
    /// The constructor sets BaseAddress and Timeout on the HttpClient it is given, so every request
    /// this instance sends uses those settings.
    /// </summary>
    public GeminiSmartListService(HttpClient http, IConfiguration config)
    {
        _http = http;
        _config = config;
        // The request path built later starts with a slash, so it resolves against the host root
        // and any path in the configured base URL is replaced.
        _http.BaseAddress = new Uri(_config["Gemini:BaseUrl"] ?? "https://generativelanguage.googleapis.com");
        // This client-wide limit applies to each SendAsync; the 25-second per-attempt token
        // normally cancels first, and either one surfaces as TaskCanceledException.
        _http.Timeout = TimeSpan.FromSeconds(40);
    }

    public async Task<SmartListAnalysis> AnalyzeAsync(
        IReadOnlyList<IFormFile> photos,
        string hint,
        string titleInstructions,
        string descriptionInstructions,
        CancellationToken cancellationToken)
    {
        // Empty photo input is rejected before the API key is looked up.
        if (photos.Count == 0) throw new InvalidOperationException("Add at least one photo.");
        // Configuration wins over the environment variable; trimming makes a whitespace-only key
        // count as missing.
        var apiKey = (_config["Gemini:ApiKey"] ?? Environment.GetEnvironmentVariable("GEMINI_API_KEY") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The Calrator Mobile server does not have a Gemini API key configured.");
        }
        var model = (_config["Gemini:Model"] ?? "gemini-3.5-flash-lite").Trim();
        // Photos past the fourth are ignored, and the size limit covers only these four.
        var selected = photos.Take(4).ToList();
        var totalBytes = selected.Sum(p => p.Length);
        // The limit is 12 × 1024 × 1024 bytes; for example three 5 MB photos sum to 15 MB and are
        // rejected before any upload.
        if (totalBytes > 12_582_912) throw new InvalidOperationException("The first 4 AI-analysis photos total more than 12 MB. Use smaller photos.");

        var parts = new JsonArray();
        foreach (var photo in selected)
        {
            // Each photo is buffered fully in memory and then base64-encoded, which makes the
            // request larger than the raw bytes.
            await using var stream = photo.OpenReadStream();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, cancellationToken);
            parts.Add(new JsonObject
            {
                ["inline_data"] = new JsonObject
                {
                    ["mime_type"] = NormalizeMime(photo.ContentType, photo.FileName),
                    ["data"] = Convert.ToBase64String(ms.ToArray())
                }
            });
        }
        // The prompt text is added after all image parts, in the same single content entry.
        parts.Add(new JsonObject { ["text"] = BuildPrompt(hint, titleInstructions, descriptionInstructions) });

        // Every property is listed as required, and itemSpecifics entries must each carry a name
        // and a value.
        var responseSchema = new JsonObject
        {
            ["type"] = "OBJECT",
            ["properties"] = new JsonObject
            {
                ["title"] = new JsonObject { ["type"] = "STRING" },
                ["item"] = new JsonObject { ["type"] = "STRING" },
                ["category"] = new JsonObject { ["type"] = "STRING" },
                ["storeCategorySuggestion"] = new JsonObject { ["type"] = "STRING" },
                ["publication"] = new JsonObject { ["type"] = "STRING" },
                ["date"] = new JsonObject { ["type"] = "STRING" },
                ["subject"] = new JsonObject { ["type"] = "STRING" },
                ["visibleText"] = new JsonObject { ["type"] = "STRING" },
                ["description"] = new JsonObject { ["type"] = "STRING" },
                ["conditionSuggestion"] = new JsonObject { ["type"] = "STRING" },
                ["conditionNotes"] = new JsonObject { ["type"] = "STRING" },
                ["itemSpecifics"] = new JsonObject
                {
                    ["type"] = "ARRAY",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "OBJECT",
                        ["properties"] = new JsonObject
                        {
                            ["name"] = new JsonObject { ["type"] = "STRING" },
                            ["value"] = new JsonObject { ["type"] = "STRING" }
                        },
                        ["required"] = new JsonArray("name", "value")
                    }
                },
                ["confidence"] = new JsonObject { ["type"] = "NUMBER", ["minimum"] = 0, ["maximum"] = 1 },
                ["reviewNotes"] = new JsonObject { ["type"] = "STRING" }
            },
            ["required"] = new JsonArray("title", "item", "category", "storeCategorySuggestion", "publication", "date", "subject", "visibleText", "description",
                "conditionSuggestion", "conditionNotes", "itemSpecifics", "confidence", "reviewNotes")
        };

        var body = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject { ["parts"] = parts }),
            ["generationConfig"] = new JsonObject
            {
                ["maxOutputTokens"] = 8192,
                ["response_mime_type"] = "application/json",
                ["response_schema"] = responseSchema
            }
        };

        // The wait array is indexed by attempt number, so three waits give four attempts (indexes
        // 0 to 3).
        var retryWaitsSeconds = new[] { 1, 3, 6 };
        for (var attempt = 0; attempt < retryWaitsSeconds.Length + 1; attempt++)
        {
            // The linked source stops the send when either the caller cancels or this attempt
            // passes 25 seconds.
            using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptTimeout.CancelAfter(TimeSpan.FromSeconds(25));
            // A fresh request is built each attempt because an HttpRequestMessage cannot be sent
            // twice; the same body object is serialized again.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/v1beta/models/{model}:generateContent");
            request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
            request.Content = JsonContent.Create(body);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, attemptTimeout.Token);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reaching here means the caller did not cancel, so the timeout came from the
                // attempt limit or the client Timeout; attempt index 3 gives up instead of
                // waiting.
                if (attempt >= retryWaitsSeconds.Length)
                    throw new InvalidOperationException("Gemini timed out after four automatic attempts. Please try Generate Listing again.");
                await Task.Delay(TimeSpan.FromSeconds(retryWaitsSeconds[attempt]), cancellationToken);
                continue;
            }
            catch (TaskCanceledException)
            {
                // Cancellation by the caller is not retried and is rethrown carrying the caller's
                // token.
                throw new OperationCanceledException("Gemini analysis was canceled.", cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures follow the same schedule as timeouts.
                if (attempt >= retryWaitsSeconds.Length)
                    throw new InvalidOperationException($"Gemini could not be reached after four automatic attempts. {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(retryWaitsSeconds[attempt]), cancellationToken);
                continue;
            }

            // The response is disposed at the end of this block on every path, including the retry
            // continue.
            using (response)
            {
                // The body is read before the status check so error details are available for the
                // messages below.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only 429 and these server or gateway codes are retried; any other failure status
                // is thrown at once further down.
                var retryable = response.StatusCode is System.Net.HttpStatusCode.TooManyRequests
                    or System.Net.HttpStatusCode.InternalServerError
                    or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout;
                if (retryable)
                {
                    if (attempt >= retryWaitsSeconds.Length)
                    {
                        var detail = TryReadGeminiError(text);
                        throw new InvalidOperationException(
                            $"Gemini is temporarily busy or rate-limited after four automatic attempts{(string.IsNullOrWhiteSpace(detail) ? "." : ". " + detail)} Please try Generate Listing again.");
                    }
                    var waitSeconds = retryWaitsSeconds[attempt];
                    // Delta is null when Retry-After is absent or given as a date, and then the
                    // default wait is kept.
                    var retryAfter = response.Headers.RetryAfter?.Delta;
                    // The server hint can lengthen the wait but it is capped at 12 seconds; for
                    // example on attempt 0 a Retry-After of 4.2 seconds gives max(1, 5) = 5
                    // seconds, and one of 30 seconds gives 12.
                    if (retryAfter is { TotalSeconds: > 0 }) waitSeconds = Math.Min(12, Math.Max(waitSeconds, (int)Math.Ceiling(retryAfter.Value.TotalSeconds)));
                    await Task.Delay(TimeSpan.FromSeconds(waitSeconds), cancellationToken);
                    continue;
                }
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Gemini API error {(int)response.StatusCode}: {TryReadGeminiError(text)}");

                // Only the text of the first part of the first candidate is read; that text is
                // itself the JSON shaped by the response schema.
                using var doc = System.Text.Json.JsonDocument.Parse(text);
                var rawText = doc.RootElement
                    .GetProperty("candidates")[0]
                    .GetProperty("content")
                    .GetProperty("parts")[0]
                    .GetProperty("text")
                    .GetString();
                if (string.IsNullOrWhiteSpace(rawText)) throw new InvalidOperationException("Gemini returned no listing analysis.");
                SmartListAnalysis parsed;
                try
                {
                    // Case-insensitive matching lets the camelCase schema names such as
                    // itemSpecifics bind to the model's properties.
                    parsed = JsonSerializer.Deserialize<SmartListAnalysis>(
                        rawText,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? throw new InvalidOperationException("Gemini returned an empty structured response.");
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException($"Gemini returned an unreadable structured response. {ex.Message}");
                }
                // The title is cut to the 80-character listing limit even if the prompt rule was
                // ignored.
                parsed.Title = TrimTitle(parsed.Title, 80);
                // A missing itemSpecifics array becomes an empty list, so callers can enumerate it
                // without a null check.
                parsed.ItemSpecifics ??= [];
                // Confidence is forced into 0 to 1 whatever the model returned.
                parsed.Confidence = Math.Clamp(parsed.Confidence, 0, 1);
                return parsed;
            }
        }

        // Reached only if the loop ends without returning or throwing.
        throw new InvalidOperationException("Gemini is temporarily unavailable. Please try Generate Listing again.");
    }

    /// <summary>
    /// Fixed instructions come first, then seller title and description rules or their defaults,
    /// then the row hint only when one is given, then the closing line; seller text is trimmed
    /// before use.
    /// </summary>
    private static string BuildPrompt(string hint, string titleInstructions, string descriptionInstructions)
    {
        var sb = new StringBuilder();
        sb.Append("You are the image-reading engine for Calrator, an eBay listing application. Examine every seller photo carefully and treat all photos as the same physical listing. ");
        sb.Append("Your first priority is identification accuracy and exact visible text. Read dates, issue numbers, model numbers, brand names, publication names, headlines, names, sizes, colors, part numbers, and other identifying text. ");
        sb.Append("Use visual recognition too, but do not invent facts. If a fact is unclear, leave it blank or mention uncertainty in reviewNotes. ");
        sb.Append("You may suggest condition from visible appearance, but be conservative and objective. Never claim unseen interior condition, completeness, authenticity, rarity, or value. ");
        sb.Append("The category field must be a plain phrase Calrator can match against its real downloaded eBay category database. Prefer the most specific product category phrase you can support from the photos. ");
        sb.Append("Item specifics must use standard eBay-style field names when possible (for example Brand, Type, Color, Material, Model, Size) and concise name/value facts supported by the photos or seller hint. ");
        sb.Append("When the description has more than one thought or section, use real newline paragraph breaks between them so Calrator can preserve the spacing. ");
        if (!string.IsNullOrWhiteSpace(titleInstructions))
            sb.Append("TITLE STYLE RULES FROM THE SELLER: ").Append(titleInstructions.Trim()).Append(' ');
        else sb.Append("TITLE STYLE RULES: Use the strongest identifying facts first and keep the title under 80 characters. ");
        if (!string.IsNullOrWhiteSpace(descriptionInstructions))
            sb.Append("DESCRIPTION STYLE RULES FROM THE SELLER: ").Append(descriptionInstructions.Trim()).Append(' ');
        else sb.Append("DESCRIPTION STYLE RULES: Write a concise factual description based only on supported facts. ");
        if (!string.IsNullOrWhiteSpace(hint))
            sb.Append("ROW-SPECIFIC SELLER HINT: ").Append(hint.Trim()).Append(". Treat this as seller-supplied facts and special instructions. If the photos clearly conflict with the hint, flag that conflict in reviewNotes. ");
        sb.Append("Return only the requested structured JSON fields.");
        return sb.ToString();
    }

    private static string NormalizeMime(string? contentType, string fileName)
    {
        if (!string.IsNullOrWhiteSpace(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return contentType;
        // A missing or unknown extension falls back to image/jpeg.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            ".heif" => "image/heif",
            _ => "image/jpeg"
        };
    }

    private static string TrimTitle(string title, int max)
    {
        // A null title becomes an empty string.
        var value = (title ?? "").Trim();
        if (value.Length <= max) return value;
        // Trailing spaces left by the cut are removed, so the result can be shorter than max; for
        // example a 95-character title whose 80th character is a space ends up 79 characters long.
        return value[..max].TrimEnd();
    }

    private static string TryReadGeminiError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Returns error.message when the body is JSON of that shape; any parse failure or
            // missing property falls back to the raw body text.
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? body;
        }
        catch { return body; }
    }
}
