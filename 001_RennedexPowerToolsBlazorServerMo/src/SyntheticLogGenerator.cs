/*
 * Produces random batches of fake log text for a monitor's demo mode, with no real log source
 * behind it. Each NextBatch call draws zero to five lines. Each line becomes either an HTTP access
 * line or a levelled application line, and the lines are grouped into up to two LogLineBatch file
 * entries. A single Random instance and a running request counter persist across calls, so the
 * output sequence depends on the seed and on how many times NextBatch has been called.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// Generates realistic-looking log lines for mock/demo mode.
/// Produces a mix of INFO, WARN, and ERR lines simulating both access logs
/// and application logs.
/// </summary>
public sealed class SyntheticLogGenerator
{
    /// <summary>
    /// Each template has at most one placeholder, {0}. string.Format ignores any extra arguments
    /// passed to it.
    /// </summary>
    private static readonly string[] InfoMessages =
    [
        "Request processed successfully",
        "Database connection pool refreshed",
        "Cache hit ratio: {0:F1}%",
        "Background job completed in {0}ms",
        "Health check passed — all services healthy",
        "User session created for user_{0}",
        "Configuration reloaded from appsettings.json",
        "WebSocket connection established from {0}",
        "Static assets cache warmed ({0} files)",
        "Scheduled task 'CleanupExpiredTokens' completed",
        "SignalR hub connection registered: {0}",
        "TLS certificate valid until {0}",
        "Worker thread pool adjusted to {0} threads",
        "Middleware pipeline initialized ({0} components)",
        "Rate limiter bucket refilled for client {0}",
    ];

    private static readonly string[] WarnMessages =
    [
        "Slow query detected: {0}ms on UserRepository.GetById",
        "Memory usage at {0:F0}% — approaching threshold",
        "Connection pool nearing capacity ({0}/100 active)",
        "Request timeout for /api/reports/generate ({0}ms)",
        "Disk space below 15% on /var/log",
        "Certificate renewal due in {0} days",
        "Rate limit threshold reached for client {0}",
        "Retry attempt {0}/3 for external API call",
        "GC pressure detected — Gen2 collections: {0}",
        "Response time degraded: avg {0}ms (threshold: 200ms)",
    ];

    private static readonly string[] ErrorMessages =
    [
        "Unhandled exception in RequestPipeline: NullReferenceException",
        "Database connection failed: Connection refused on port 5432",
        "Authentication token validation failed for request {0}",
        "File upload rejected: payload exceeds 50MB limit",
        "Circuit breaker opened for PaymentService after {0} failures",
        "SSL handshake failed with upstream proxy",
        "Out of memory allocating buffer for stream processing",
        "Task cancelled: Operation timed out after 30000ms",
        "DNS resolution failed for api.external-service.com",
        "Serialization error: Unexpected token at position {0}",
    ];

    private static readonly string[] HttpMethods = ["GET", "POST", "PUT", "DELETE", "PATCH"];
    private static readonly string[] HttpPaths =
    [
        "/api/users", "/api/products", "/api/orders", "/api/auth/login",
        "/api/health", "/api/metrics", "/api/reports", "/api/notifications",
        "/api/settings", "/api/uploads", "/dashboard", "/api/search",
        "/api/webhooks", "/api/sessions", "/api/inventory",
    ];
    /// <summary>
    /// The status code is picked uniformly, and 200 appears in 4 of the 15 slots, so about 27% of
    /// access lines report 200.
    /// </summary>
    private static readonly int[] HttpStatuses = [200, 200, 200, 200, 201, 204, 301, 304, 400, 401, 403, 404, 500, 502, 503];
    private static readonly string[] ClientIps =
    [
        "192.168.1.42", "10.0.0.15", "172.16.0.100", "203.0.113.50",
        "198.51.100.23", "10.0.2.8", "192.168.5.201", "172.20.10.3",
    ];

    private readonly Random _rng;
    private readonly string _serverName;

    /// <summary>
    /// Increments once per generated line, access or app, and is never reset. Error templates use
    /// its current value for {0}.
    /// </summary>
    private int _requestId;

    /// <param name="serverName">Used to seed variation between instances.</param>
    /// <param name="seed">Optional RNG seed for deterministic behavior.</param>
    public SyntheticLogGenerator(string serverName, int? seed = null)
    {
        _serverName = serverName;
        // Without a seed, the RNG is seeded from the string hash of serverName. String hash codes
        // vary between process runs on .NET, so only an explicit seed gives repeatable output.
        _rng        = seed.HasValue
            ? new Random(seed.Value)
            : new Random(serverName.GetHashCode());
    }

    /// <summary>Generates a batch of 0–5 synthetic log lines across up to 2 files.</summary>
    public LogLineBatch NextBatch()
    {
        var now = DateTime.UtcNow;
        var appLines = new List<string>();
        var accessLines = new List<string>();

        // Produce 0-5 log lines per call (simulates variable traffic)
        int lineCount = _rng.Next(100) switch
        {
            < 10  => 0,
            < 40  => 1,
            < 70  => 2,
            < 90  => 3,
            < 97  => 4,
            _     => 5,
        };

        // Line count comes from one roll of 0–99: below 10 gives 0 lines, 10–39 gives 1, 40–69
        // gives 2, 70–89 gives 3, 90–96 gives 4, and 97–99 gives 5. A roll of 55, for example,
        // yields 2 lines.
        for (int i = 0; i < lineCount; i++)
        {
            _requestId++;
            // Backdates each line by 0–1499 ms independently, so lines within one batch are not in
            // time order. The literal Z is accurate because the base time is UTC.
            var timestamp = now.AddMilliseconds(-_rng.Next(0, 1500));
            var ts        = timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

            // App log or access log?
            bool isAccess = _rng.Next(100) < 60; // 60% chance of HTTP access line

            if (isAccess)
            {
                accessLines.Add(GenerateAccessLine(ts));
            }
            else
            {
                appLines.Add(GenerateAppLine(ts));
            }
        }

        // A file entry is added only when it has lines, and app.log always comes before
        // access.log. A zero-line batch returns an empty Files array, not null.
        var files = new List<LogFileLines>();
        if (appLines.Count > 0)
        {
            files.Add(new LogFileLines
            {
                Label    = "app.log",
                FilePath = "/var/log/myapp/app.log",
                Lines    = appLines.ToArray(),
            });
        }
        if (accessLines.Count > 0)
        {
            files.Add(new LogFileLines
            {
                Label    = "access.log",
                FilePath = "/var/log/nginx/access.log",
                Lines    = accessLines.ToArray(),
            });
        }

        return new LogLineBatch { Files = files.ToArray() };
    }

    private string GenerateAppLine(string timestamp)
    {
        // One roll sets the level: below 70 is INF, 70–89 is WRN, and 90–99 is ERR.
        var r = _rng.Next(100);
        if (r < 70)
        {
            // Every argument is evaluated and consumes a random draw even when the template uses
            // only {0} or no placeholder. With a seed, changing these argument lists shifts all
            // later output.
            var msg = string.Format(InfoMessages[_rng.Next(InfoMessages.Length)],
                _rng.Next(50, 999), _rng.Next(10, 500), ClientIps[_rng.Next(ClientIps.Length)]);
            return $"{timestamp} [INF] {msg}";
        }
        if (r < 90)
        {
            var msg = string.Format(WarnMessages[_rng.Next(WarnMessages.Length)],
                _rng.Next(200, 5000), _rng.Next(3, 30));
            return $"{timestamp} [WRN] {msg}";
        }
        else
        {
            // Here {0} receives the current request counter, so error lines echo the id of the
            // line being generated.
            var msg = string.Format(ErrorMessages[_rng.Next(ErrorMessages.Length)],
                _requestId, _rng.Next(10, 500));
            return $"{timestamp} [ERR] {msg}";
        }
    }

    private string GenerateAccessLine(string timestamp)
    {
        var method = HttpMethods[_rng.Next(HttpMethods.Length)];
        var path   = HttpPaths[_rng.Next(HttpPaths.Length)];
        var status = HttpStatuses[_rng.Next(HttpStatuses.Length)];
        var ip     = ClientIps[_rng.Next(ClientIps.Length)];
        var timeMs = _rng.Next(1, 800);
        // Only 2xx statuses get a body size of 100–49999 bytes. Every other status reports 0.
        var bytes  = status is >= 200 and < 300
            ? _rng.Next(100, 50000)
            : 0;

        return $"{ip} - - [{timestamp}] \"{method} {path} HTTP/1.1\" {status} {bytes} {timeMs}ms";
    }
}
