using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace EtsMcp.Server;

/// <summary>
/// The access gate in front of the remote MCP endpoint and the dashboard. One
/// shared secret per server configuration.
/// </summary>
/// <remarks>
/// <para>
/// One hash comparison per request (SHA-256 both sides, then
/// <see cref="CryptographicOperations.FixedTimeEquals(ReadOnlySpan{byte}, ReadOnlySpan{byte})"/>
/// — a constant-time compare over equal-length digests, length-safe for inputs
/// of any size). The key is read from the <c>X-Api-Key</c> header or, when that
/// header is absent, from <c>Authorization: Bearer &lt;key&gt;</c>; both apply to
/// <c>/mcp</c> and <c>/dashboard</c> requests.
/// Any other path passes through untouched. A missing or wrong key on a gated
/// path answers <c>401 Unauthorized</c> with <c>WWW-Authenticate: ApiKey</c> and a
/// <c>Bearer</c> challenge.
/// </para>
/// <para>
/// Dashboard routes (<c>/dashboard/…</c>) additionally get anti-cache headers
/// (<c>Cache-Control: no-store</c>, <c>Pragma: no-cache</c>, <c>Expires: 0</c>) on
/// EVERY response, and a locality check: a dashboard request must carry no
/// <c>Origin</c> header, come from a loopback client, name a loopback host and
/// target the listener's own port — otherwise it answers <c>403 Forbidden</c>.
/// </para>
/// </remarks>
internal static class ApiKeyAuth
{
    /// <summary>
    /// The dashboard route prefix.
    /// </summary>
    private const string DashboardPrefix = "/dashboard";

    /// <summary>
    /// The Bearer credential prefix (case-insensitive match — clients may send
    /// the scheme in any letter case; the token itself is taken from the
    /// ORIGINAL header value).
    /// </summary>
    private const string BearerPrefix = "Bearer ";

    /// <summary>
    /// Registers the gate as a middleware of the MCP host pipeline: every request
    /// path <c>/mcp</c> or <c>/dashboard/…</c> must carry the shared key, either as
    /// <c>X-Api-Key</c> or as <c>Authorization: Bearer</c>, checked by a
    /// constant-time comparison of SHA-256 digests; other paths pass through
    /// unchanged. Dashboard routes get anti-cache response headers and the
    /// locality check described in the type remarks.
    /// </summary>
    public static IApplicationBuilder UseApiKeyAuth(this IApplicationBuilder app, string expectedKey)
    {
        // The expected digest is computed once, when the middleware is registered. Both digests
        // are 32 bytes, so the comparison never depends on either key's length.
        var expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expectedKey));

        return app.Use(async (context, next) =>
        {
            // StartsWithSegments matches "/dashboard" and "/dashboard/x" but not "/dashboards",
            // ignoring case by default.
            var isDashboard = context.Request.Path.StartsWithSegments(DashboardPrefix);

            if (isDashboard)
            {
                // Anti-cache (every dashboard response — a 401 challenge included
                // — must never come from a proxy or browser cache).
                context.Response.Headers.CacheControl = "no-store";
                // These headers are set before any check, so 403 and 401 answers carry them too.
                context.Response.Headers.Pragma = "no-cache";
                context.Response.Headers.Expires = "0";

                // Locality check: only a request without an Origin header, from a
                // loopback client, naming a loopback host and the listener's own
                // port reaches the dashboard.
                var hostIsLoopback = context.Request.Host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    || IPAddress.TryParse(context.Request.Host.Host.Trim('[', ']'), out var hostAddr)
                    && IPAddress.IsLoopback(hostAddr);

                // Without a port in the Host header, the scheme default (443 or 80) is compared
                // with the listener port. On a listener at 5000, plain "localhost" over http gives
                // 80 and is refused. A missing remote address also fails the pattern and is
                // refused.
                if (context.Request.Headers.ContainsKey("Origin")
                    || !hostIsLoopback
                    || (context.Request.Host.Port ??
                        (context.Request.IsHttps ? 443 : 80)) != context.Connection.LocalPort
                    || context.Connection.RemoteIpAddress is not { } remoteIp
                    || !IPAddress.IsLoopback(remoteIp))
                {
                    // The request ends here, before any key check, so a non-local request always
                    // gets 403 rather than 401.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
            }

            // Ungated paths leave before any header is read. For dashboard paths the locality
            // check above has already run.
            if (!isDashboard
                && !context.Request.Path.StartsWithSegments("/mcp"))
            {
                await next();
                return;
            }

            string? presented = null;

            // When X-Api-Key is present it alone decides, even if it is empty or wrong;
            // Authorization is then never consulted.
            if (context.Request.Headers.TryGetValue("X-Api-Key", out var apiKeyHeader))
            {
                presented = apiKeyHeader.ToString();
            }
            else if (context.Request.Headers.TryGetValue("Authorization", out var authorizationHeader)
                     && authorizationHeader.ToString() is { } authorizationValue
                     && authorizationValue.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The token is cut from the original value and trimmed, so "bearer abc " yields
                // "abc".
                presented = authorizationValue[BearerPrefix.Length..].Trim();
            }

            // A request with no usable key is hashed like any other value, so every gated request
            // takes the same comparison path.
            var presentedHash = SHA256.HashData(Encoding.UTF8.GetBytes(presented ?? string.Empty));

            if (!CryptographicOperations.FixedTimeEquals(presentedHash, expectedHash))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                // Two separate challenge headers are appended, one per accepted scheme.
                context.Response.Headers.Append("WWW-Authenticate", "ApiKey");
                context.Response.Headers.Append("WWW-Authenticate", "Bearer");
                return;
            }

            // Only a matching digest lets the request continue down the pipeline.
            await next();
        });
    }
}
