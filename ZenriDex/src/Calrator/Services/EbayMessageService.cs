/*
 * Wraps the eBay message REST API to list conversations, read one conversation's messages, send
 * replies with optional media, and change read state or status. Every request goes through
 * SendAsync, which gets a bearer token from the token service, sends JSON over one shared
 * HttpClient, and turns any non-success status into EbayMessageApiException. JSON responses are
 * mapped by the Parse helpers into the plain summary and message classes at the end of the file.
 * Missing fields become empty strings, fixed defaults or DateTime.MinValue. Both listing methods
 * page by offset until they get an empty page, reach the reported total or collect maxItems.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Calrator.Services
{
    public sealed class EbayMessageService
    {
        private const string BaseUrl = "https://api.ebay.com/commerce/message/v1";
        /// <summary>
        /// Static, so every instance of the service shares one client, and the 60-second timeout
        /// applies to each request it sends.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// SendAsync asks this for an access token before every request.
        /// </summary>
        private readonly ZenriDex.EbayTokenService _tokenService;

        /// <summary>
        /// Either null argument throws ArgumentNullException before the token service is built.
        /// </summary>
        public EbayMessageService(string connectionString, ZenriDex.EbayAccountContext ctx)
        {
            _tokenService = new ZenriDex.EbayTokenService(
                connectionString ?? throw new ArgumentNullException(nameof(connectionString)),
                ctx ?? throw new ArgumentNullException(nameof(ctx)));
        }

        /// <summary>
        /// Requests pages of 10 conversations of the given type and status. For example, with total
        /// 23 it asks at offsets 0, 10 and 20, and stops when the third page returns 3 because 20 +
        /// 3 &gt;= 23. A null status is sent as ACTIVE.
        /// </summary>
        public async Task<List<EbayConversationSummary>> GetConversationsAsync(
            string conversationType,
            string conversationStatus = "ACTIVE",
            int maxItems = 250)
        {
            if (string.IsNullOrWhiteSpace(conversationType))
                throw new ArgumentException("Conversation type is required.", nameof(conversationType));

            var all = new List<EbayConversationSummary>();
            var offset = 0;

            while (all.Count < maxItems)
            {
                var url = BaseUrl
                          + "/conversation"
                          + "?conversation_type=" + Uri.EscapeDataString(conversationType)
                          + "&conversation_status=" + Uri.EscapeDataString(conversationStatus ?? "ACTIVE")
                          + $"&limit={10}&offset={offset}";

                var json = await SendAsync(HttpMethod.Get, url, null);
                var root = JObject.Parse(json);
                var conversations = root["conversations"] as JArray ?? new JArray();

                foreach (var token in conversations.OfType<JObject>())
                    all.Add(ParseConversation(token));

                // Without a total in the response, this falls back to the count collected so far,
                // which makes the stop test true after the first page, so only one page is read.
                var total = root.Value<int?>("total") ?? all.Count;
                if (conversations.Count == 0 || offset + conversations.Count >= total || all.Count >= maxItems)
                    break;

                offset += conversations.Count;
            }

            // A full last page can overshoot: maxItems 25 collects 30, and Take trims it back to
            // 25.
            return all.Take(maxItems).ToList();
        }

        /// <summary>
        /// A blank conversationId returns an empty list without any request. Messages are read in
        /// pages of 50, from either a top-level "messages" array or "conversation.messages".
        /// </summary>
        public async Task<List<EbayConversationMessage>> GetConversationAsync(
            string conversationId,
            string conversationType,
            int maxItems = 250)
        {
            if (string.IsNullOrWhiteSpace(conversationId))
                return new List<EbayConversationMessage>();

            var all = new List<EbayConversationMessage>();
            var offset = 0;

            while (all.Count < maxItems)
            {
                var url = BaseUrl
                          + "/conversation/" + Uri.EscapeDataString(conversationId)
                          + $"?conversation_type={Uri.EscapeDataString(conversationType)}"
                          + $"&limit={50}&offset={offset}";

                var json = await SendAsync(HttpMethod.Get, url, null);
                var root = JObject.Parse(json);
                var messages = root["messages"] as JArray
                               ?? root.SelectToken("conversation.messages") as JArray
                               ?? new JArray();

                foreach (var item in messages.OfType<JObject>())
                    all.Add(ParseMessage(item));

                var total = root.Value<int?>("total") ?? all.Count;
                if (messages.Count == 0 || offset + messages.Count >= total || all.Count >= maxItems)
                    break;

                offset += messages.Count;
            }

            // Sorting comes before trimming, so the oldest maxItems are kept. Messages with no
            // parsable date carry DateTime.MinValue and sort first.
            return all.OrderBy(m => m.CreatedDateUtc).Take(maxItems).ToList();
        }

        public async Task SendReplyAsync(
            string conversationId,
            string messageText,
            IEnumerable<EbayMessageMedia> media = null)
        {
            // Rejects null, empty or whitespace-only text before any request is made.
            if (string.IsNullOrWhiteSpace(messageText))
                throw new ArgumentException("Reply cannot be empty.", nameof(messageText));

            // Length counts UTF-16 characters, so exactly 2000 passes and 2001 throws.
            if (messageText.Length > 2000)
                throw new ArgumentException("eBay messages are limited to 2,000 characters.", nameof(messageText));

            var body = new JObject
            {
                ["conversationId"] = conversationId,
                ["messageText"] = messageText,
                ["emailCopyToSender"] = false
            };

            // Null entries and entries without a MediaUrl are dropped before Take(5), so the limit
            // of five counts only usable items. A blank name becomes "Photo" and a blank type
            // becomes "IMAGE".
            var mediaItems = (media ?? Enumerable.Empty<EbayMessageMedia>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.MediaUrl))
                .Take(5)
                .Select(x => new JObject
                {
                    ["mediaName"] = string.IsNullOrWhiteSpace(x.MediaName) ? "Photo" : x.MediaName,
                    ["mediaType"] = string.IsNullOrWhiteSpace(x.MediaType) ? "IMAGE" : x.MediaType,
                    ["mediaUrl"] = x.MediaUrl
                })
                .ToList();

            // The messageMedia key is left out entirely when no usable media remain.
            if (mediaItems.Count > 0)
                body["messageMedia"] = new JArray(mediaItems);

            // The response body is discarded, and failures arrive as EbayMessageApiException.
            await SendAsync(HttpMethod.Post, BaseUrl + "/send_message", body.ToString(Formatting.None));
        }

        /// <summary>
        /// Uses the same update endpoint as SetConversationStatusAsync, but each sends only its own
        /// field next to the two ids.
        /// </summary>
        public Task SetReadAsync(string conversationId, string conversationType, bool read)
        {
            var body = new JObject
            {
                ["conversationId"] = conversationId,
                ["conversationType"] = conversationType,
                ["read"] = read
            };

            return SendNoResultAsync(HttpMethod.Post, BaseUrl + "/update_conversation", body.ToString(Formatting.None));
        }

        public Task SetConversationStatusAsync(
            string conversationId,
            string conversationType,
            string status)
        {
            var body = new JObject
            {
                ["conversationId"] = conversationId,
                ["conversationType"] = conversationType,
                ["conversationStatus"] = status
            };

            return SendNoResultAsync(HttpMethod.Post, BaseUrl + "/update_conversation", body.ToString(Formatting.None));
        }

        /// <summary>
        /// Discards the response text but keeps SendAsync's exceptions.
        /// </summary>
        private async Task SendNoResultAsync(HttpMethod method, string url, string json)
        {
            _ = await SendAsync(method, url, json);
        }

        /// <summary>
        /// Fetches a token on every call, so any caching or refresh is left to the token service.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string url, string json)
        {
            var accessToken = await _tokenService.GetAccessTokenAsync();

            using (var req = new HttpRequestMessage(method, url))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Content is attached only when json is non-null, so GET requests carry no body.
                if (json != null)
                {
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = await _http.SendAsync(req))
                {
                    // The body is read before the status check so that error details can go into
                    // the exception message.
                    var responseText = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // Only 401 and 403 set RequiresReconnect. Any other failure, such as 429
                        // or 500, throws with it false.
                        var reconnect =
                            response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            response.StatusCode == System.Net.HttpStatusCode.Forbidden;

                        throw new EbayMessageApiException(
                            $"eBay Message API {(int)response.StatusCode} {response.ReasonPhrase}: {ExtractError(responseText)}",
                            reconnect,
                            response.StatusCode);
                    }

                    return responseText ?? "";
                }
            }
        }

        /// <summary>
        /// Takes the first element of an "errors" array and returns its longMessage, then message,
        /// then error. It returns the raw text when none of these exist, when the first element is
        /// not an object, or when the text is not JSON at all.
        /// </summary>
        private static string ExtractError(string text)
        {
            try
            {
                var root = JObject.Parse(text ?? "{}");
                var first = root["errors"]?.First as JObject;
                return first?.Value<string>("longMessage")
                       ?? first?.Value<string>("message")
                       ?? first?.Value<string>("error")
                       ?? text;
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// Fills gaps with fixed defaults: type FROM_MEMBERS and status ACTIVE. The title falls
        /// back to the latest message's subject.
        /// </summary>
        private static EbayConversationSummary ParseConversation(JObject c)
        {
            var latest = c["latestMessage"] as JObject;

            return new EbayConversationSummary
            {
                ConversationId = c.Value<string>("conversationId") ?? "",
                ConversationType = c.Value<string>("conversationType") ?? "FROM_MEMBERS",
                ConversationStatus = c.Value<string>("conversationStatus") ?? "ACTIVE",
                ConversationTitle = c.Value<string>("conversationTitle") ?? latest?.Value<string>("subject") ?? "",
                ReferenceId = c.Value<string>("referenceId") ?? "",
                ReferenceType = c.Value<string>("referenceType") ?? "",
                UnreadCount = c.Value<int?>("unreadCount") ?? 0,
                CreatedDateUtc = ParseDate(c.Value<string>("createdDate")),
                LatestMessage = latest == null ? null : ParseMessage(latest)
            };
        }

        /// <summary>
        /// The body is taken from messageBody, or else from messageText. A missing readStatus
        /// counts as unread.
        /// </summary>
        private static EbayConversationMessage ParseMessage(JObject m)
        {
            return new EbayConversationMessage
            {
                MessageId = m.Value<string>("messageId") ?? "",
                MessageBody = m.Value<string>("messageBody") ?? m.Value<string>("messageText") ?? "",
                Subject = m.Value<string>("subject") ?? "",
                SenderUsername = m.Value<string>("senderUsername") ?? "",
                RecipientUsername = m.Value<string>("recipientUsername") ?? "",
                IsRead = m.Value<bool?>("readStatus") ?? false,
                CreatedDateUtc = ParseDate(m.Value<string>("createdDate")),
                MediaUrls = ParseMediaUrls(m)
            };
        }

        /// <summary>
        /// Accepts the URL under three key spellings and drops repeats case-insensitively, keeping
        /// the first one seen, so "A.jpg" followed by "a.jpg" yields one entry.
        /// </summary>
        private static List<string> ParseMediaUrls(JObject message)
        {
            var result = new List<string>();
            var media = message?["messageMedia"] as JArray;
            if (media == null) return result;

            foreach (var item in media.OfType<JObject>())
            {
                var url = item.Value<string>("mediaUrl")
                          ?? item.Value<string>("mediaURL")
                          ?? item.Value<string>("url");

                if (!string.IsNullOrWhiteSpace(url) && !result.Contains(url, StringComparer.OrdinalIgnoreCase))
                    result.Add(url);
            }

            return result;
        }

        /// <summary>
        /// Blank or unparsable input gives DateTime.MinValue. A value with no zone is taken as UTC,
        /// and one with an offset such as +02:00 is shifted back two hours. The result always has
        /// Kind Utc.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DateTime.MinValue;

            if (DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
            {
                return DateTime.SpecifyKind(parsed.UtcDateTime, DateTimeKind.Utc);
            }

            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Input for SendReplyAsync. Items with a blank MediaUrl are skipped there.
    /// </summary>
    public sealed class EbayMessageMedia
    {
        public string MediaName { get; set; }
        public string MediaUrl { get; set; }
        public string MediaType { get; set; } = "IMAGE";
    }

    /// <summary>
    /// Thrown by SendAsync for non-success responses. The message holds the numeric status, the
    /// reason phrase and the extracted error text.
    /// </summary>
    public sealed class EbayMessageApiException : Exception
    {
        public bool RequiresReconnect { get; }
        public System.Net.HttpStatusCode StatusCode { get; }

        /// <summary>
        /// StatusCode is 0 when the caller omits it.
        /// </summary>
        public EbayMessageApiException(string message, bool requiresReconnect, System.Net.HttpStatusCode statusCode = default)
            : base(message)
        {
            RequiresReconnect = requiresReconnect;
            StatusCode = statusCode;
        }
    }

    public sealed class EbayConversationSummary
    {
        public string ConversationId { get; set; }
        public string ConversationType { get; set; }
        public string ConversationStatus { get; set; }
        public string ConversationTitle { get; set; }
        public string ReferenceId { get; set; }
        public string ReferenceType { get; set; }
        public int UnreadCount { get; set; }
        public DateTime CreatedDateUtc { get; set; }
        public EbayConversationMessage LatestMessage { get; set; }
        /// <summary>
        /// Orders conversations by their latest message and falls back to the creation date when no
        /// latest message was parsed.
        /// </summary>
        public DateTime SortDateUtc => LatestMessage?.CreatedDateUtc ?? CreatedDateUtc;
    }

    public sealed class EbayConversationMessage
    {
        public string MessageId { get; set; }
        public string MessageBody { get; set; }
        public string Subject { get; set; }
        public string SenderUsername { get; set; }
        public string RecipientUsername { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedDateUtc { get; set; }
        public List<string> MediaUrls { get; set; } = new List<string>();
        /// <summary>
        /// MinValue is passed through unconverted, so a missing date is not shifted by the local
        /// offset.
        /// </summary>
        public DateTime CreatedLocal =>
            CreatedDateUtc == DateTime.MinValue
                ? DateTime.MinValue
                : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(CreatedDateUtc, DateTimeKind.Utc), TimeZoneInfo.Local);
    }
}
