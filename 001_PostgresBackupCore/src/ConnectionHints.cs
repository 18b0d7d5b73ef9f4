using System.Text.RegularExpressions;

namespace PostgresBackup.Core;

/// <summary>
/// Turns connection test failures into helpful hints. Some failures come from a host/port combination the provider simply doesn't accept
/// (Supabase's transaction pooler on port 6543 rejects pg_dump), and naming the fix saves a debugging trip.
/// </summary>
public static class ConnectionHints
{
    /// <summary>
    /// Anchored at both ends, so "db.abc123.supabase.co" matches but pooler hosts under
    /// supabase.com never do.
    /// </summary>
    private static readonly Regex SupabaseDirect = new(@"^db\.[a-z0-9]+\.supabase\.co$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The hint that applies to a host and port, or null when there isn't one.</summary>
    public static string? For(string host, int port)
    {
        // Dropping a trailing dot lets "host." match the same rules, and a null host counts as
        // empty.
        host = host?.Trim().TrimEnd('.') ?? string.Empty;
        if (host.Length == 0)
        {
            return null;
        }

        // The direct-host hint applies whatever the port is.
        if (SupabaseDirect.IsMatch(host))
        {
            return "Supabase's direct connection (db.<project>.supabase.co) only works over IPv6 unless the project has the IPv4 add-on. " +
                "If the test fails, use the Session pooler instead: in Supabase, open Connect → Session pooler and paste that connection string below (port 5432, username postgres.<project-ref>).";
        }

        // Only port 6543 gets a hint; port 5432 on the same pooler host returns null.
        if (host.EndsWith(".pooler.supabase.com", StringComparison.OrdinalIgnoreCase) && port == 6543)
        {
            return "Port 6543 is Supabase's transaction pooler, which pg_dump can't use. Use port 5432 on the same host (the session pooler).";
        }

        // Both tests are required, so a "-pooler." label on another domain gets no hint.
        if (host.EndsWith(".neon.tech", StringComparison.OrdinalIgnoreCase) && host.Contains("-pooler.", StringComparison.OrdinalIgnoreCase))
        {
            return "This is Neon's pooled endpoint. For backups, use the direct connection: remove \"-pooler\" from the host (Neon's Connect dialog shows it with \"Connection pooling\" switched off).";
        }

        return null;
    }

    /// <summary>The hint for a connection string, or null when there isn't one or the string can't be read.</summary>
    public static string? ForConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            ConnectionStrings.Parts parts = ConnectionStrings.Parse(connectionString);
            // Port 0 means no port was given and is treated as 5432, so an unset pooler port never
            // triggers the 6543 hint.
            return For(parts.Host, parts.Port == 0 ? 5432 : parts.Port);
        }
        catch
        {
            return null;
        }
    }
}
