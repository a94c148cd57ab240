// Stand-in for Google's Gemini API (generateContent), used in place of
// https://generativelanguage.googleapis.com when running and testing Calrator.Mobile.Api here.
// It cannot see into photos: it builds its answer from the request it got (the seller hint and
// style rules in the text part, the number and MIME types of the inline_data parts).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GeminiStandIn;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        // Gemini also accepts the API key as a key query parameter; this stub only reads the
        // x-goog-api-key header.
        app.MapPost("/v1beta/models/{model}:generateContent", async (string model, HttpRequest request) =>
        {
            // As Gemini does, a call without an API key is refused.
            if (string.IsNullOrWhiteSpace(request.Headers["x-goog-api-key"].ToString()))
                return Error(403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers. Please use an API key.");

            var body = await JsonNode.ParseAsync(request.Body);
            // Only contents[0] is read here, while Gemini takes every entry in contents as part of
            // the conversation.
            var parts = body?["contents"]?[0]?["parts"]?.AsArray();
            if (parts is null || parts.Count == 0)
                return Error(400, "INVALID_ARGUMENT", "contents[0].parts is required.");

            var mimeTypes = parts.Select(p => p?["inline_data"]?["mime_type"]?.GetValue<string>()).OfType<string>().ToList();
            var text = string.Join(" ", parts.Select(p => p?["text"]?.GetValue<string>()).OfType<string>());
            var hint = Between(text, "ROW-SPECIFIC SELLER HINT: ", ". Treat this as seller-supplied facts");
            var titleRules = Between(text, "TITLE STYLE RULES FROM THE SELLER: ", " DESCRIPTION STYLE RULES");
            var descriptionRules = Between(text, "DESCRIPTION STYLE RULES FROM THE SELLER: ", " ROW-SPECIFIC SELLER HINT", " Return only");

            var item = hint.Length > 0 ? hint : "Unidentified item";
            var photos = $"{mimeTypes.Count} photo{(mimeTypes.Count == 1 ? "" : "s")} ({string.Join(", ", mimeTypes.Distinct())})";
            var analysis = new JsonObject
            {
                ["title"] = item.Length > 80 ? item[..80] : item,
                ["item"] = item,
                ["category"] = string.Join(" ", item.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3)),
                ["storeCategorySuggestion"] = "",
                ["publication"] = "",
                ["date"] = Regex.Match(item, @"\b(1[89]|20)\d\d\b").Value,
                ["subject"] = item,
                ["visibleText"] = "",
                ["description"] = $"{item}, as shown in {photos}.",
                ["conditionSuggestion"] = "",
                ["conditionNotes"] = "",
                ["itemSpecifics"] = new JsonArray(new JsonObject { ["name"] = "Type", ["value"] = item }),
                ["confidence"] = Math.Min(1.0, mimeTypes.Count / 4.0),
                ["reviewNotes"] = $"Gemini stand-in ({model}): read {photos} without examining them. "
                    + $"Title rules given: {(titleRules.Length > 0 ? "yes" : "no")}. Description rules given: {(descriptionRules.Length > 0 ? "yes" : "no")}."
            };

            var response = new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject
                    {
                        ["parts"] = new JsonArray(new JsonObject { ["text"] = analysis.ToJsonString() }),
                        ["role"] = "model"
                    },
                    ["finishReason"] = "STOP",
                    ["index"] = 0
                }),
                ["modelVersion"] = model
            };
            return Results.Text(response.ToJsonString(), "application/json");
        });

        return app;
    }

    private static string Between(string text, string start, params string[] ends)
    {
        var from = text.IndexOf(start, StringComparison.Ordinal);
        if (from < 0) return "";
        from += start.Length;
        var to = ends.Select(e => text.IndexOf(e, from, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(text.Length).Min();
        return text[from..to].Trim();
    }

    private static IResult Error(int code, string status, string message)
        => Results.Json(new { error = new { code, message, status } }, statusCode: code);
}
