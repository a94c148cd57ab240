/*
 * Sends one to six listing photos and a built text prompt to Gemini's generateContent endpoint,
 * with a JSON response schema. It turns the structured reply into a SmartListPhotoInterpretation
 * whose title is cut to 80 characters and whose confidence is clamped to 0–1. The API key is
 * static state shared by all instances. It is resolved from the in-memory key, then from a
 * per-user DPAPI-protected file read once, then from the GEMINI_API_KEY environment variable.
 * Timeouts, network errors and 429/5xx replies get up to four attempts before a
 * SmartListTransientAiException is thrown. The remaining public members adapt that result to
 * SmartListAiAnalysis or stand in for local-model operations by doing nothing or throwing.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    /// <summary>
    /// Json.NET fills these properties from the camelCase schema fields requested in
    /// AnalyzeGeminiPhotosAsync, because its default name matching ignores case.
    /// </summary>
    internal sealed class SmartListPhotoInterpretation
    {
        public string Title { get; set; }
        public string Item { get; set; }
        public string Category { get; set; }
        public string StoreCategorySuggestion { get; set; }
        public string Publication { get; set; }
        public string Date { get; set; }
        public string Subject { get; set; }
        public string VisibleText { get; set; }
        public string Description { get; set; }
        public string ConditionSuggestion { get; set; }
        public string ConditionNotes { get; set; }
        public List<SmartListAiSpecific> ItemSpecifics { get; set; } = new List<SmartListAiSpecific>();
        /// <summary>
        /// Kept between 0 and 1 by the clamp applied after deserialization; ToDisplayText shows it
        /// as a whole percentage.
        /// </summary>
        public double Confidence { get; set; }
        public string ReviewNotes { get; set; }

        /// <summary>
        /// Builds one labelled line for each non-blank field, in a fixed order, and joins them with
        /// the platform newline. Blank fields produce no line, but the confidence line is always
        /// present. For example, 0.876 becomes Math.Round(87.6, 0) = 88, giving "Confidence: 88%".
        /// Math.Round uses round-half-to-even by default, so 0.125 gives 12%, not 13%.
        /// </summary>
        public string ToDisplayText()
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(Title)) lines.Add("Suggested title: " + Title);
            if (!string.IsNullOrWhiteSpace(Item)) lines.Add("Item: " + Item);
            if (!string.IsNullOrWhiteSpace(Category)) lines.Add("Suggested category search: " + Category);
            if (!string.IsNullOrWhiteSpace(StoreCategorySuggestion)) lines.Add("Store category suggestion: " + StoreCategorySuggestion);
            if (!string.IsNullOrWhiteSpace(Publication)) lines.Add("Brand / publication: " + Publication);
            if (!string.IsNullOrWhiteSpace(Date)) lines.Add("Date / year: " + Date);
            if (!string.IsNullOrWhiteSpace(Subject)) lines.Add("Subject / model / headline: " + Subject);
            if (!string.IsNullOrWhiteSpace(VisibleText)) lines.Add("Visible text: " + VisibleText);
            if (!string.IsNullOrWhiteSpace(ConditionSuggestion)) lines.Add("Suggested condition: " + ConditionSuggestion);
            if (!string.IsNullOrWhiteSpace(ConditionNotes)) lines.Add("Condition evidence: " + ConditionNotes);
            // The "Item specifics:" header is added whenever the list has entries, even if every
            // entry is then dropped by the blank-name/value filter below.
            if (ItemSpecifics != null && ItemSpecifics.Count > 0)
            {
                lines.Add("Item specifics:");
                // Null entries and entries with a blank name or value are skipped first; then at
                // most 20 of the remaining entries are printed, each trimmed and indented by two
                // spaces.
                foreach (var spec in ItemSpecifics.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)).Take(20))
                    lines.Add("  " + spec.Name.Trim() + ": " + spec.Value.Trim());
            }
            if (!string.IsNullOrWhiteSpace(Description)) lines.Add("Description: " + Description);
            lines.Add("Confidence: " + Math.Round(Confidence * 100D, 0) + "%");
            if (!string.IsNullOrWhiteSpace(ReviewNotes)) lines.Add("Review: " + ReviewNotes);
            return string.Join(Environment.NewLine, lines);
        }
    }

    internal sealed class SmartListAiService : IDisposable
    {
        /// <summary>
        /// The request path in AnalyzeGeminiPhotosAsync and the status text in GetStatusAsync spell
        /// the model name out themselves, so changing this constant alone does not change which
        /// model is called.
        /// </summary>
        public const string Model = "gemini-3.5-flash-lite";
        public const string ModelDisplayName = "Gemini 3.5 Flash-Lite";
        public const string ApiKeyPageUrl = "https://aistudio.google.com/apikey";

        private const string BaseUrl = "https://generativelanguage.googleapis.com";
        /// <summary>
        /// Shared by every instance. It holds the key set during this process or the key loaded
        /// from the protected file, and GetApiKey checks it first.
        /// </summary>
        private static string _sessionApiKey;
        /// <summary>
        /// Ensures the protected file is read at most once per process. SetSessionApiKey and
        /// ClearSessionApiKey also set it, so the file is not read back afterwards.
        /// </summary>
        private static bool _storedKeyLoadAttempted;
        /// <summary>
        /// Extra entropy passed to both ProtectedData.Protect and Unprotect. If these bytes change,
        /// previously saved files fail to unprotect, and LoadProtectedApiKey returns null for them.
        /// </summary>
        private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("Calrator.Gemini.ApiKey.v1");
        /// <summary>
        /// The saved key lives under the current user's local application data folder, so each
        /// Windows user has a separate file.
        /// </summary>
        private static readonly string ProtectedKeyFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calrator",
            "Secrets",
            "gemini-api-key.dat"
        );
        /// <summary>
        /// One client per service instance, reused across retry attempts and released in Dispose.
        /// </summary>
        private readonly HttpClient _client;

        public SmartListAiService()
        {
            // The client-level timeout is disabled because each attempt sets its own 25-second
            // limit with a linked token. Otherwise HttpClient's default 100-second timeout would
            // also apply.
            _client = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// May trigger the one-time read of the protected key file through GetApiKey.
        /// </summary>
        public static bool HasApiKey => !string.IsNullOrWhiteSpace(GetApiKey());
        internal static string GetConfiguredApiKeyForMobile() => GetApiKey();

        /// <summary>
        /// Trims the input and stores it in memory. A blank value only clears the in-memory key:
        /// the saved file is kept, and the load flag is left as it was. A later GetApiKey can
        /// therefore still load the file if it has not been read yet.
        /// </summary>
        public static void SetSessionApiKey(string apiKey)
        {
            var cleaned = (apiKey ?? "").Trim();
            _sessionApiKey = cleaned;
            if (string.IsNullOrWhiteSpace(cleaned)) return;
            // Marking the load as done means the saved file is never read back over this key later
            // in the process.
            SaveProtectedApiKey(cleaned);
            _storedKeyLoadAttempted = true;
        }

        /// <summary>
        /// Setting the load flag stops the file from being reread even if the delete fails, since
        /// delete errors are swallowed. GetApiKey can still fall back to the GEMINI_API_KEY
        /// environment variable.
        /// </summary>
        public static void ClearSessionApiKey()
        {
            _sessionApiKey = null;
            _storedKeyLoadAttempted = true;
            try { if (File.Exists(ProtectedKeyFile)) File.Delete(ProtectedKeyFile); }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolution order: the non-blank in-memory key; then, only on the first call, the
        /// protected file, cached into _sessionApiKey; then the environment variable, which is read
        /// on every call and never cached. Returns null when none of them yields a key.
        /// </summary>
        private static string GetApiKey()
        {
            if (!string.IsNullOrWhiteSpace(_sessionApiKey))
                return _sessionApiKey.Trim();
            if (!_storedKeyLoadAttempted)
            {
                _storedKeyLoadAttempted = true;
                _sessionApiKey = LoadProtectedApiKey();
                if (!string.IsNullOrWhiteSpace(_sessionApiKey))
                    return _sessionApiKey.Trim();
            }
            var env = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();
            return null;
        }

        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope, so only the same Windows user can unprotect
        /// the file. Any failure, such as a folder that cannot be created or a write error, is
        /// swallowed, and the key then lives only in memory for this process.
        /// </summary>
        private static void SaveProtectedApiKey(string apiKey)
        {
            try
            {
                var secretBytes = Encoding.UTF8.GetBytes(apiKey);
                var protectedBytes = ProtectedData.Protect(secretBytes, KeyEntropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(ProtectedKeyFile));
                File.WriteAllBytes(ProtectedKeyFile, protectedBytes);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null when the file is missing or when reading or unprotecting fails, for example
        /// a file written by another Windows user or with different entropy.
        /// </summary>
        private static string LoadProtectedApiKey()
        {
            try
            {
                if (!File.Exists(ProtectedKeyFile)) return null;
                var protectedBytes = File.ReadAllBytes(ProtectedKeyFile);
                var secretBytes = ProtectedData.Unprotect(protectedBytes, KeyEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(secretBytes).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default browser; with it false,
        /// Process.Start treats the URL as an executable path and fails.
        /// </summary>
        public static void OpenApiKeyPage()
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ApiKeyPageUrl,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Both flags report only whether a key is present. No request is made, so a key that
        /// Gemini rejects still shows as ready here.
        /// </summary>
        public static Task<SmartListLocalAiStatus> GetStatusAsync()
        {
            var ready = HasApiKey;
            return Task.FromResult(new SmartListLocalAiStatus
            {
                ServerRunning = ready,
                ModelInstalled = ready,
                Detail = ready
                    ? "Gemini 3.5 Flash-Lite API key is ready and saved securely for this Windows user."
                    : "A Gemini API key is required for Smart List."
            });
        }

        /// <summary>
        /// Runs the multi-photo analysis with a single path and the default title and description
        /// rules.
        /// </summary>
        public Task<SmartListPhotoInterpretation> AnalyzeGeminiPhotoAsync(string photoPath, string hint, CancellationToken cancellationToken)
        {
            return AnalyzeGeminiPhotosAsync(new[] { photoPath }, hint, null, null, cancellationToken);
        }

        public async Task<SmartListPhotoInterpretation> AnalyzeGeminiPhotosAsync(IReadOnlyList<string> photoPaths, string hint, string titleInstructions, string descriptionInstructions, CancellationToken cancellationToken)
        {
            // Blank and nonexistent paths are dropped without error, and the first six that remain
            // are kept in the given order. The method fails only when none are left.
            var paths=(photoPaths??Array.Empty<string>()).Where(p=>!string.IsNullOrWhiteSpace(p)&&File.Exists(p)).Take(6).ToList();
            if(paths.Count==0) throw new FileNotFoundException("Smart List could not find any of the selected photos for this row.");
            var apiKey = GetApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("Enter a Gemini API key in Cloud AI Setup first.");
            // The limit is applied to the raw file sizes, 12 × 1024 × 1024 = 12,582,912 bytes. For
            // example, three 4,500,000-byte photos total 13,500,000 bytes and are rejected. Base64
            // encoding then grows the request body by about a third.
            long combinedBytes=paths.Sum(p=>new FileInfo(p).Length);
            if(combinedBytes>12L*1024L*1024L)
                throw new InvalidOperationException("The photos assigned to this listing total more than 12 MB. Use smaller copies or fewer photos for Smart List analysis.");
            // Image parts come first and the prompt text is the last part. GetImageMimeType runs
            // before each file is read, so an unsupported extension throws NotSupportedException
            // before any request is sent.
            var content=new JArray();
            foreach(var path in paths)
                content.Add(new JObject { ["inline_data"] = new JObject { ["mime_type"] = GetImageMimeType(path), ["data"] = CreateImageBase64(path) } });
            content.Add(new JObject { ["text"]=BuildPrompt(hint, titleInstructions, descriptionInstructions) });

            // Uses Gemini's uppercase schema type names and lists every field as required, so the
            // reply should carry all keys, with the descriptions asking for blanks when a fact is
            // uncertain.
            var schema = new JObject
            {
                ["type"]="OBJECT",
                ["properties"]=new JObject
                {
                    ["title"]=new JObject{["type"]="STRING",["description"]="Seller-style eBay title, maximum 80 characters. Follow the seller's TITLE STYLE RULES exactly."},
                    ["item"]=new JObject{["type"]="STRING",["description"]="What physical item is shown."},
                    ["category"]=new JObject{["type"]="STRING",["description"]="Short eBay category search phrase, not an invented category ID."},
                    ["storeCategorySuggestion"]=new JObject{["type"]="STRING",["description"]="Short seller-store category phrase if a natural fit exists; blank if uncertain."},
                    ["publication"]=new JObject{["type"]="STRING",["description"]="Brand, maker, publication, artist, manufacturer, or product line when visible or strongly supported."},
                    ["date"]=new JObject{["type"]="STRING",["description"]="Exact visible date/year/issue date when readable; blank if uncertain."},
                    ["subject"]=new JObject{["type"]="STRING",["description"]="Main person, subject, model number, headline, character, team, or identifying variant."},
                    ["visibleText"]=new JObject{["type"]="STRING",["description"]="Important printed text transcribed as accurately as possible from all photos."},
                    ["description"]=new JObject{["type"]="STRING",["description"]="Seller-style factual listing description. Follow the seller's DESCRIPTION STYLE RULES exactly."},
                    ["conditionSuggestion"]=new JObject{["type"]="STRING",["description"]="Conservative visible-condition suggestion such as New, Like New, Very Good, Good, Acceptable, or Used. Base this only on what the photos visibly support; blank if not judgeable."},
                    ["conditionNotes"]=new JObject{["type"]="STRING",["description"]="Short objective visual evidence for the condition suggestion, such as edge wear, creasing, stains, scratches, tears, or sealed packaging. Do not claim unseen defects or completeness."},
                    ["itemSpecifics"]=new JObject
                    {
                        ["type"]="ARRAY",
                        ["items"]=new JObject
                        {
                            ["type"]="OBJECT",
                            ["properties"]=new JObject
                            {
                                ["name"]=new JObject{["type"]="STRING"},
                                ["value"]=new JObject{["type"]="STRING"}
                            },
                            ["required"]=new JArray("name","value")
                        },
                        ["description"]="Useful eBay item-specific name/value facts supported by the photos or seller hint. Do not invent values."
                    },
                    ["confidence"]=new JObject{["type"]="NUMBER",["minimum"]=0,["maximum"]=1},
                    ["reviewNotes"]=new JObject{["type"]="STRING",["description"]="Anything uncertain that a seller should verify. Blank when no meaningful uncertainty exists."}
                },
                ["required"]=new JArray("title","item","category","storeCategorySuggestion","publication","date","subject","visibleText","description","conditionSuggestion","conditionNotes","itemSpecifics","confidence","reviewNotes")
            };

            // A single content entry carries all the parts. The JSON MIME type together with the
            // schema asks Gemini to return the structured result as text in the first candidate
            // part.
            var payload=new JObject
            {
                ["contents"]=new JArray(new JObject{["parts"]=content}),
                ["generationConfig"]=new JObject
                {
                    ["maxOutputTokens"]=8192,
                    ["response_mime_type"]="application/json",
                    ["response_schema"]=schema
                }
            };

            // Delays are indexed by the attempt that failed: failures on attempts 0, 1 and 2 wait
            // 1, 3 and 6 seconds before retrying, and a failure on attempt 3 throws. That makes
            // four attempts with at most 10 seconds of waiting between them.
            var delaysBetweenAttempts=new[]{1,3,6};
            for(int attempt=0;attempt<4;attempt++)
            {
                // A new linked token source and request are created for every attempt. This gives
                // each attempt a fresh 25-second window, and an HttpRequestMessage cannot be sent
                // twice.
                using(var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using(var request=new HttpRequestMessage(HttpMethod.Post,"/v1beta/models/gemini-3.5-flash-lite:generateContent"))
                {
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(25));
                    request.Headers.TryAddWithoutValidation("x-goog-api-key",apiKey);
                    request.Content=new StringContent(payload.ToString(Formatting.None),Encoding.UTF8,"application/json");
                    HttpResponseMessage response;
                    try { response=await _client.SendAsync(request,timeoutCts.Token); }
                    catch(TaskCanceledException)
                    {
                        // A cancelled send surfaces as TaskCanceledException both for the
                        // 25-second timeout and for caller cancellation. Checking the caller's
                        // token tells them apart, so only a timeout is retried.
                        if(cancellationToken.IsCancellationRequested) throw new OperationCanceledException("Gemini analysis was canceled.",cancellationToken);
                        // The delay observes the caller's token, so cancelling during a backoff
                        // ends the method at once instead of after the wait.
                        if(attempt<delaysBetweenAttempts.Length) { await Task.Delay(TimeSpan.FromSeconds(delaysBetweenAttempts[attempt]),cancellationToken); continue; }
                        throw new SmartListTransientAiException(408,"Gemini timed out after automatic request retries. Calrator will retry this row automatically at the Smart List batch level.");
                    }
                    catch(HttpRequestException networkEx)
                    {
                        // Connection-level failures follow the same retry schedule, and the final
                        // error appends the underlying message.
                        if(attempt<delaysBetweenAttempts.Length) { await Task.Delay(TimeSpan.FromSeconds(delaysBetweenAttempts[attempt]),cancellationToken); continue; }
                        throw new SmartListTransientAiException(503,"Gemini could not be reached after automatic request retries. Calrator will retry this row automatically at the Smart List batch level. "+networkEx.Message);
                    }

                    using(response)
                    {
                        // The body is read before the status check so that error replies can
                        // supply the API's own message.
                        var body=await response.Content.ReadAsStringAsync();
                        // Status codes 429, 500, 502, 503 and 504 are treated as retryable; any
                        // other failure code is thrown immediately, without retry.
                        bool transient = response.StatusCode==(System.Net.HttpStatusCode)429 || response.StatusCode==System.Net.HttpStatusCode.InternalServerError || response.StatusCode==System.Net.HttpStatusCode.BadGateway || response.StatusCode==System.Net.HttpStatusCode.ServiceUnavailable || response.StatusCode==System.Net.HttpStatusCode.GatewayTimeout;
                        if(transient)
                        {
                            if(attempt<delaysBetweenAttempts.Length) { await Task.Delay(TimeSpan.FromSeconds(delaysBetweenAttempts[attempt]),cancellationToken); continue; }
                            var apiMessage=TryReadApiMessage(body);
                            throw new SmartListTransientAiException((int)response.StatusCode,"Gemini is temporarily busy, rate-limited, or unavailable after automatic request retries"+(string.IsNullOrWhiteSpace(apiMessage)?".":". "+apiMessage)+" Calrator will now retry this row automatically at the Smart List batch level.");
                        }
                        // Reached only for non-success codes outside the retryable set, such as
                        // 400, 401 or 403.
                        if(!response.IsSuccessStatusCode) throw BuildApiException(response,body);
                        var json=JObject.Parse(body);
                        // The null-conditional indexers yield null if any level is missing, for
                        // example when there are no candidates, and this is reported as an empty
                        // analysis below. A body that is not JSON makes JObject.Parse throw its
                        // own exception here.
                        string text=(string)json["candidates"]?[0]?["content"]?["parts"]?[0]?["text"];
                        if(string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Gemini returned no listing analysis.");
                        SmartListPhotoInterpretation result;
                        try
                        {
                            result=JsonConvert.DeserializeObject<SmartListPhotoInterpretation>(text);
                        }
                        catch(Exception badJsonEx)
                        {
                            // Deserialization errors are rewrapped so callers see one exception
                            // type for unusable replies.
                            throw new InvalidOperationException("Gemini returned an unreadable structured response. "+badJsonEx.Message);
                        }
                        if(result==null) throw new InvalidOperationException("Gemini returned an empty structured response.");
                        // The title is enforced to at most 80 characters locally, whatever length
                        // the reply used.
                        result.Title=TrimTitle(result.Title,80);
                        result.ItemSpecifics=result.ItemSpecifics??new List<SmartListAiSpecific>();
                        // For example, a reply of 1.3 becomes 1 and -0.2 becomes 0.
                        result.Confidence=Math.Max(0,Math.Min(1,result.Confidence));
                        return result;
                    }
                }
            }
            // Every branch of the final attempt returns or throws, so this line is not reached in
            // practice; it gives the method an ending on all paths.
            throw new SmartListTransientAiException(503,"Gemini is temporarily unavailable. Calrator will retry this row automatically at the Smart List batch level.");
        }

        /// <summary>
        /// Assembles the prompt in a fixed order: general reading rules, then title rules, then
        /// description rules, then the optional row hint, then the closing JSON instruction. Seller
        /// instructions replace the default title or description rule only when they are non-blank.
        /// </summary>
        private static string BuildPrompt(string hint, string titleInstructions, string descriptionInstructions)
        {
            var sb = new StringBuilder();
            sb.Append("You are the image-reading engine for Calrator, an eBay listing application. Examine every seller photo carefully and treat all photos as the same physical listing. ");
            sb.Append("Your first priority is IDENTIFICATION ACCURACY and exact visible text. Read dates, issue numbers, model numbers, brand names, publication names, headlines, names, sizes, colors, part numbers, and other identifying text. ");
            sb.Append("Use visual recognition too, but do not invent facts. If a fact is unclear, leave it blank or mention the uncertainty in reviewNotes. ");
            sb.Append("You MAY suggest condition from visible appearance, but be conservative and objective. Never claim unseen interior condition, completeness, authenticity, rarity, or value. Use conditionNotes to state only visible evidence. Do not call an item New unless the photos clearly support new/unused/sealed condition. ");
            sb.Append("The category field must be a plain phrase Calrator can match against its real downloaded eBay category database. ");
            sb.Append("Item specifics must be concise name/value facts useful for eBay and supported by the photos or seller hint. ");
            if (!string.IsNullOrWhiteSpace(titleInstructions))
            {
                sb.Append(" TITLE STYLE RULES FROM THE SELLER — FOLLOW THESE RULES FOR ORDER, WORDING, AND FORMAT: ");
                sb.Append(titleInstructions.Trim());
                sb.Append(" ");
            }
            else
            {
                sb.Append(" TITLE STYLE RULES: Use the strongest identifying facts first and keep the title under 80 characters. ");
            }
            if (!string.IsNullOrWhiteSpace(descriptionInstructions))
            {
                sb.Append(" DESCRIPTION STYLE RULES FROM THE SELLER — FOLLOW THESE RULES: ");
                sb.Append(descriptionInstructions.Trim());
                sb.Append(" ");
            }
            else
            {
                sb.Append(" DESCRIPTION STYLE RULES: Write a concise factual description based only on supported facts. ");
            }
            if (!string.IsNullOrWhiteSpace(hint))
            {
                sb.Append(" ROW-SPECIFIC SELLER HINT: ");
                sb.Append(hint.Trim());
                sb.Append(". ");
                sb.Append("Treat this as seller-supplied facts and special instructions for this listing. Follow it when relevant, but do not invent additional facts. If the photos clearly conflict with the hint, flag that conflict in reviewNotes. ");
            }
            sb.Append("Return only the requested structured JSON fields.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns error.message from a Gemini error body, or null when the body is not JSON or has
        /// no such field. A null body is parsed as an empty object.
        /// </summary>
        private static string TryReadApiMessage(string body)
        {
            try { var root=JObject.Parse(body??"{}"); return (string)root["error"]?["message"]; }
            catch { return null; }
        }

        /// <summary>
        /// Maps 401 and 403 to a key or project access message. Any other code gets its number plus
        /// the API message, falling back to the raw body and then to "Unknown error.".
        /// </summary>
        private static Exception BuildApiException(HttpResponseMessage response, string body)
        {
            var message = TryReadApiMessage(body);
            if (response.StatusCode == (System.Net.HttpStatusCode)429)
                return new InvalidOperationException("Gemini rate/quota limit was reached for this Google project. " + (message ?? "Try again later or review the project's Gemini quota."));
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return new InvalidOperationException("Gemini rejected the API key or project access. " + (message ?? "Create/check the key in Google AI Studio."));
            return new InvalidOperationException("Gemini API error " + (int)response.StatusCode + ". " + (message ?? body ?? "Unknown error."));
        }

        /// <summary>
        /// Loads the whole file into memory; the 12 MB check in AnalyzeGeminiPhotosAsync bounds the
        /// total.
        /// </summary>
        private static string CreateImageBase64(string path)
        {
            var bytes = File.ReadAllBytes(path);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Decides by extension alone, ignoring case, so "PHOTO.JPG" maps to image/jpeg; the file's
        /// content is not inspected.
        /// </summary>
        private static string GetImageMimeType(string path)
        {
            switch ((Path.GetExtension(path) ?? "").Trim().ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".webp":
                    return "image/webp";
                case ".heic":
                    return "image/heic";
                case ".heif":
                    return "image/heif";
                default:
                    throw new NotSupportedException("Gemini Smart List accepts JPG, JPEG, PNG, WEBP, HEIC, or HEIF photos. Selected file: " + Path.GetFileName(path));
            }
        }


        /// <summary>
        /// Null becomes an empty string. An 85-character title keeps its first 80 characters and
        /// then loses any trailing spaces, so the result can be shorter than 80.
        /// </summary>
        private static string TrimTitle(string title, int max)
        {
            var cleaned = (title ?? "").Trim();
            return cleaned.Length <= max ? cleaned : cleaned.Substring(0, max).TrimEnd();
        }

        public static void BeginWarmup()
        {
            // Gemini is cloud-based; no local warm-up is needed.
        }

        public static Task WarmModelAsync() => Task.CompletedTask;

        /// <summary>
        /// True whenever a key is present, since there is no model to load.
        /// </summary>
        public static bool IsWarm => HasApiKey;

        // Compatibility surface for the existing WPF Smart List workflow.
        public static void OpenOllamaDownloadPage() => OpenApiKeyPage();

        /// <summary>
        /// Not an async method, so the exception is thrown at the call itself rather than through a
        /// faulted task.
        /// </summary>
        public static Task PullModelAsync(IProgress<string> progress = null)
        {
            throw new NotSupportedException("Smart List uses Gemini cloud vision and does not download a local model.");
        }

        /// <summary>
        /// Keeps only the Item field of the full analysis, returning an empty string when it is
        /// null.
        /// </summary>
        public async Task<string> DescribePhotosAsync(IReadOnlyList<string> photoPaths, string hint, CancellationToken cancellationToken)
        {
            var result = await AnalyzeGeminiPhotosAsync(photoPaths, hint, null, null, cancellationToken);
            return result?.Item ?? "";
        }

        /// <summary>
        /// Sends no request: it wraps the supplied texts with confidence 0, and the hint is unused.
        /// Task.Yield makes the rest of the method run asynchronously.
        /// </summary>
        public async Task<SmartListPhotoInterpretation> InterpretWithOcrAsync(string ocrText, string visualText, string hint, CancellationToken cancellationToken)
        {
            // Gemini already returns OCR-style visible text directly; no separate OCR tool is needed.
            await Task.Yield();
            return new SmartListPhotoInterpretation
            {
                Item = visualText ?? "",
                VisibleText = ocrText ?? "",
                Confidence = 0
            };
        }

        /// <summary>
        /// Passes CancellationToken.None, so this overload cannot be cancelled; it is still bounded
        /// by the four attempts and the 25-second limit per attempt.
        /// </summary>
        public async Task<SmartListAiAnalysis> AnalyzePhotosAsync(IReadOnlyList<string> photoPaths, string hint)
        {
            var result = await AnalyzeGeminiPhotosAsync(photoPaths, hint, null, null, CancellationToken.None);
            return ToAiAnalysis(result);
        }

        public async Task<SmartListAiAnalysis> AnalyzePhotosAsync(IReadOnlyList<string> photoPaths, string hint, string titleInstructions, string descriptionInstructions, CancellationToken cancellationToken)
        {
            var result = await AnalyzeGeminiPhotosAsync(photoPaths, hint, titleInstructions, descriptionInstructions, cancellationToken);
            return ToAiAnalysis(result);
        }

        /// <summary>
        /// Tolerates a null result. Item, Publication, Date, Subject and VisibleText are not
        /// carried over, and Category becomes CategorySearchQuery.
        /// </summary>
        private static SmartListAiAnalysis ToAiAnalysis(SmartListPhotoInterpretation result)
        {
            return new SmartListAiAnalysis
            {
                Title = result?.Title,
                Description = result?.Description,
                CategorySearchQuery = result?.Category,
                StoreCategorySuggestion = result?.StoreCategorySuggestion,
                ConditionSuggestion = result?.ConditionSuggestion,
                ConditionNotes = result?.ConditionNotes,
                ItemSpecifics = result?.ItemSpecifics ?? new List<SmartListAiSpecific>(),
                Confidence = result?.Confidence ?? 0,
                ReviewNotes = result?.ReviewNotes
            };
        }

        /// <summary>
        /// The analysis argument is ignored. A null or empty candidate list yields a null
        /// EbayCategoryId.
        /// </summary>
        public Task<SmartListCategoryChoice> ChooseEbayCategoryAsync(SmartListAiAnalysis analysis, IReadOnlyList<SmartListCategoryCandidate> candidates)
        {
            // Return the top supplied candidate so submissions never receive an invented category ID.
            return Task.FromResult(new SmartListCategoryChoice
            {
                EbayCategoryId = candidates?.FirstOrDefault()?.CategoryId,
                ReviewNotes = "Category should be verified before submission."
            });
        }

        /// <summary>
        /// Disposes only this instance's HttpClient; the static API key state is unaffected.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
