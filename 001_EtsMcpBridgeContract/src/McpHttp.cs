/*
 * Sends JSON-RPC requests as HTTP POSTs to one MCP endpoint and turns the replies into typed
 * results. Each instance owns an HttpClient, a request id counter and the session id it picks up
 * from the server. Every call goes through SendAsync, which adds headers and turns failed statuses
 * into McpHttpException. Request methods then use RequestAsync to find the reply whose id matches,
 * in either a JSON body or event-stream frames. The session id comes from the first successful
 * response that carries one and is resent on every later request; nothing here enforces calling
 * InitializeAsync first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// A minimal client for the per-project MCP HTTP transport used by the headless CLI: it
    /// authenticates with the <c>X-Api-Key</c> header and speaks a Streamable-HTTP-shaped JSON-RPC
    /// <c>POST /mcp</c> exchange. It only ever initializes, tools/lists and tools/calls.
    /// </summary>
    public sealed class McpHttp : IDisposable
    {
        /// <summary>
        /// Sent as the requested protocol version in initialize. The version the server returns is
        /// stored in the result as is, not compared with this one.
        /// </summary>
        public const string ProtocolVersion = "2025-06-18";

        private readonly string _url;
        private readonly string _apiKey;
        private readonly string _clientName;
        private readonly string _clientVersion;
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// NextId increments this atomically, so the first request gets id 1 and concurrent calls
        /// on one instance never reuse an id.
        /// </summary>
        private int _nextId;

        /// <summary>
        /// When set, the guid is sent as an X-Ets-Project-Guid header on every POST and as _meta in
        /// each tools/call.
        /// </summary>
        public string ExpectedProjectGuid { get; set; }
        public string McpSessionId { get; private set; }

        public McpHttp(string baseUrl, string apiKey, string clientName = "ets-mcp-app",
            string clientVersion = "1.0")
        {
            // Trailing slashes are removed first, so a base ending in "/" or "//" still gets a
            // single "/mcp" suffix.
            _url = baseUrl.TrimEnd('/') + "/mcp";
            _apiKey = apiKey;
            _clientName = clientName;
            _clientVersion = clientVersion;
        }

        public async Task<McpInitializeResult> InitializeAsync(CancellationToken ct)
        {
            var id = NextId();
            var body = JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = id,
                method = "initialize",
                @params = new
                {
                    protocolVersion = ProtocolVersion,
                    capabilities = new { },
                    clientInfo = new { name = _clientName, version = _clientVersion }
                }
            });
            var result = await RequestAsync(id, body, ct);

            JsonElement serverInfo;
            if (!result.TryGetProperty("serverInfo", out serverInfo) || serverInfo.ValueKind != JsonValueKind.Object)
                throw new McpHttpException("Malformed initialize result: no serverInfo object.");

            // Capabilities are optional and kept as raw JSON text. protocolVersion, name and
            // version must be non-empty strings, because GetString throws instead of defaulting.
            var metadata = new McpInitializeResult
            {
                ProtocolVersion = GetString(result, "protocolVersion"),
                ServerInfo = new McpServerInfo
                {
                    Name = GetString(serverInfo, "name"),
                    Version = GetString(serverInfo, "version")
                },
                CapabilitiesJson = result.TryGetProperty("capabilities", out var capabilities) ? capabilities.GetRawText() : null
            };

            // Streamable-HTTP session shape: the initialized notification is itself a POST, accepted
            // with HTTP 202 and no body. Failures here abort before any tools/list or tools/call.
            await NotifyAsync(JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                method = "notifications/initialized"
            }), ct);
            return metadata;
        }

        public async Task<IReadOnlyList<McpTool>> ListToolsAsync(CancellationToken ct)
        {
            var id = NextId();
            var body = JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = id,
                method = "tools/list"
            });
            var result = await RequestAsync(id, body, ct);

            JsonElement tools;
            if (!result.TryGetProperty("tools", out tools) || tools.ValueKind != JsonValueKind.Array)
                throw new McpHttpException("Malformed tools/list result: no tools array.");

            var listed = new List<McpTool>();
            foreach (var tool in tools.EnumerateArray())
            {
                // Each tool must be an object with a non-empty name, or GetString aborts the whole
                // list. A missing or non-string description becomes empty, and a missing
                // inputSchema becomes "{}".
                listed.Add(new McpTool
                {
                    Name = GetString(tool, "name"),
                    Description = tool.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String
                        ? d.GetString() ?? string.Empty
                        : string.Empty,
                    // The declared JSON-schema object passes through untouched so an agent reads
                    // exactly what the server declares, with no hand-maintained second copy.
                    InputSchemaJson = tool.TryGetProperty("inputSchema", out var inputSchema)
                        ? inputSchema.GetRawText()
                        : "{}"
                });
            }
            return listed;
        }

        /// <summary>
        /// Invokes a tool by name and returns the text parts of its result content, space-joined.
        /// Empty argument JSON is sent as an empty object; argument JSON that does not parse is
        /// reported as an <see cref="McpHttpException"/> instead of leaking a parser exception.
        /// </summary>
        public async Task<string> CallToolAsync(string name, string argsJson, CancellationToken ct)
        {
            var trimmed = argsJson?.Trim();
            JsonElement arguments;
            try
            {
                // Null or blank argument text becomes an empty object. The root is cloned before
                // the document is disposed, because elements of a disposed JsonDocument cannot be
                // read.
                using (var doc = string.IsNullOrEmpty(trimmed) ? JsonDocument.Parse("{}") : JsonDocument.Parse(trimmed))
                    arguments = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                throw new McpHttpException("Tool arguments for '" + name + "' are not valid JSON: " + ex.Message);
            }

            var id = NextId();
            var body = JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = id,
                method = "tools/call",
                @params = ToolCallParams(name, arguments)
            });
            var result = await RequestAsync(id, body, ct);

            JsonElement content;
            if (!result.TryGetProperty("content", out content) || content.ValueKind != JsonValueKind.Array)
                throw new McpHttpException("Malformed tools/call result for '" + name + "': no content array.");

            var texts = new List<string>();
            foreach (var part in content.EnumerateArray())
            {
                // Only parts of type text with a string text field count. Other content parts are
                // dropped, and a result with no text parts yields an empty string.
                if (part.ValueKind == JsonValueKind.Object &&
                    part.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
                    type.GetString() == "text" &&
                    part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    texts.Add(text.GetString() ?? string.Empty);
                }
            }
            return string.Join(" ", texts);
        }

        private object ToolCallParams(string name, JsonElement arguments)
        {
            // The meta key contains a slash, so it goes through a Dictionary, whose keys serialize
            // as property names. Params carry _meta only when ExpectedProjectGuid is set.
            return ExpectedProjectGuid == null
                ? (object)new { name = name, arguments = arguments }
                : new
                {
                    name = name,
                    arguments = arguments,
                    _meta = new Dictionary<string, string>
                    {
                        ["ets-mcp/expectedProjectGuid"] = ExpectedProjectGuid
                    }
                };
        }

        /// <summary>
        /// Later calls fail, because they would send through the disposed HttpClient.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }

        private int NextId()
        {
            return Interlocked.Increment(ref _nextId);
        }

        /// <summary>Sends one JSON-RPC POST and returns the result element of its matching response.</summary>
        private async Task<JsonElement> RequestAsync(int id, string body, CancellationToken ct)
        {
            using (var response = await SendAsync(body, ct))
            {
                var raw = await ReadBodyAsync(response, ct);
                // A missing Content-Type gives an empty media type, so the body goes to the
                // event-stream parser.
                var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                // Streamable HTTP may answer a request with a text/event-stream frame exchange whose
                // data payloads carry the JSON-RPC messages; a plain JSON response is the server's
                // other allowed shape. Match our id either way, ignoring every other frame, so
                // server-pushed notifications and unrelated responses can never be mistaken for ours.
                var messages = mediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0
                    ? (IReadOnlyList<string>)(string.IsNullOrWhiteSpace(raw) ? Array.Empty<string>() : new[] { raw.Trim() })
                    : ParseSseDataFrames(raw);

                // Frames are checked in order, and the first one with a matching id wins. A frame
                // that is not valid JSON aborts the request even if a later frame would have
                // matched. An empty JSON body yields no frames and ends in the no-match error.
                foreach (var message in messages)
                {
                    JsonElement? matched;
                    try
                    {
                        matched = MatchResponse(message, id);
                    }
                    catch (JsonException)
                    {
                        throw new McpHttpException("Malformed response frame (not valid JSON): " + Snippet(message));
                    }
                    if (matched.HasValue)
                        return matched.Value;
                }

                throw new McpHttpException(string.Format(
                    "The MCP server sent no JSON-RPC response matching request id {0}.", id));
            }
        }

        /// <summary>
        /// A notification's response is checked only for its status and then disposed; its body is
        /// never read.
        /// </summary>
        private async Task NotifyAsync(string body, CancellationToken ct)
        {
            using (await SendAsync(body, ct))
            {
            }
        }

        private async Task<HttpResponseMessage> SendAsync(string body, CancellationToken ct)
        {
            // The request is disposed on leaving this block, but the response is returned open.
            // The caller owns it and must dispose it, as RequestAsync and NotifyAsync do with
            // using.
            using (var request = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            })
            {
                HttpResponseMessage response;
                request.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
                if (ExpectedProjectGuid != null)
                    request.Headers.TryAddWithoutValidation("X-Ets-Project-Guid", ExpectedProjectGuid);
                // Streamable HTTP requires the client to advertise both content types it may
                // receive so the server can choose either the JSON body or the SSE frame exchange.
                request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
                if (McpSessionId != null)
                    request.Headers.TryAddWithoutValidation("Mcp-Session-Id", McpSessionId);
                response = await _http.SendAsync(request, ct);
                // A 401 gets its own message naming the API key. For any other failure the body is
                // read and at most 300 characters of it go into the message. Responses are
                // disposed before throwing, because the caller never receives them.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    throw new McpHttpException(
                        "Unauthorized: the MCP server rejected the API key (HTTP 401). Check the API key the server was started with.");
                }
                if (!response.IsSuccessStatusCode)
                {
                    var reason = (await ReadBodyAsync(response, ct)).Trim();
                    var message = reason.Length == 0
                        ? string.Format("The MCP server answered HTTP {0} {1}.", (int)response.StatusCode, response.StatusCode)
                        : string.Format("The MCP server answered HTTP {0} {1}: {2}", (int)response.StatusCode, response.StatusCode, Snippet(reason));
                    response.Dispose();
                    throw new McpHttpException(message);
                }
                // Only the first non-blank session id is kept; a different id in a later response
                // is ignored.
                if (McpSessionId == null &&
                    response.Headers.TryGetValues("Mcp-Session-Id", out var sessionValues))
                {
                    var sessionId = sessionValues.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                    if (sessionId != null)
                        McpSessionId = sessionId;
                }
                return response;
            }
        }

        private static JsonElement? MatchResponse(string message, int requestId)
        {
            using (var document = JsonDocument.Parse(message))
            {
                var root = document.RootElement;
                // A message that is not an object, or whose id is missing, a string or a different
                // number, belongs to another exchange. It returns null so that RequestAsync moves
                // on to the next frame.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("id", out var responseId) ||
                    responseId.ValueKind != JsonValueKind.Number ||
                    responseId.GetInt64() != requestId)
                    return null;

                JsonElement error;
                // The error object is checked before result, so a reply carrying both is reported
                // as a failure. Its code, or "unknown", and its message go into the exception
                // text.
                if (root.TryGetProperty("error", out error) && error.ValueKind == JsonValueKind.Object)
                {
                    var code = error.TryGetProperty("code", out var errorCode) && errorCode.ValueKind == JsonValueKind.Number
                        ? errorCode.GetInt64().ToString(CultureInfo.InvariantCulture)
                        : "unknown";
                    var errorMessage = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString()
                        : null;
                    throw new McpHttpException(string.Concat("The MCP request failed with JSON-RPC error ", code,
                        errorMessage == null ? string.Empty : ": " + errorMessage, "."));
                }

                JsonElement result;
                // Cloned because the document is disposed when this method returns.
                if (root.TryGetProperty("result", out result))
                    return result.Clone();

                throw new McpHttpException("Malformed JSON-RPC response: neither result nor error.");
            }
        }

        private static List<string> ParseSseDataFrames(string payload)
        {
            var messages = new List<string>();
            var data = new List<string>();
            // Each "data:" line loses its prefix and one optional space. The data lines of one
            // event are joined with "\n", and a blank line ends the event; other fields such as
            // event or id are ignored. Example: "data: {\"id\":1}\r\n\r\n" yields one message,
            // {"id":1}.
            foreach (var line in payload.Split('\n'))
            {
                var current = line.TrimEnd('\r');
                if (current.StartsWith("data:", StringComparison.Ordinal))
                {
                    var value = current.Substring(5);
                    if (value.StartsWith(" ", StringComparison.Ordinal)) value = value.Substring(1);
                    data.Add(value);
                }
                else if (current.Length == 0 && data.Count > 0)
                {
                    messages.Add(string.Join("\n", data));
                    data.Clear();
                }
            }
            // An event that the payload ends without a blank line after is still emitted.
            if (data.Count > 0) messages.Add(string.Join("\n", data));
            return messages;
        }

        private static string GetString(JsonElement parent, string name)
        {
            JsonElement value;
            // Returns only non-empty strings. A non-object parent, a missing property, a
            // non-string value or an empty value all throw.
            if (parent.ValueKind == JsonValueKind.Object &&
                parent.TryGetProperty(name, out value) &&
                value.ValueKind == JsonValueKind.String &&
                !string.IsNullOrEmpty(value.GetString()))
                return value.GetString();
            throw new McpHttpException("Malformed MCP response: missing or empty '" + name + "'.");
        }

        private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
        {
            // Cancellation is checked once before reading; the read itself takes no token.
            ct.ThrowIfCancellationRequested();
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return await reader.ReadToEndAsync();
        }

        private static string Snippet(string text)
        {
            // Keeps error messages bounded: text longer than 300 characters is cut to its first
            // 300 plus "...".
            return text.Length <= 300 ? text : text.Substring(0, 300) + "...";
        }
    }
}
