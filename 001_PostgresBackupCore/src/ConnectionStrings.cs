namespace PostgresBackup.Core;

/// <summary>
/// Reads the parts of a connection string in either form users have: the key/value form
/// ("Host=db;Port=5432;Database=sales;Username=app") and the URI providers hand out
/// ("postgresql://app:secret@db:5432/sales?sslmode=require").
/// </summary>
public static class ConnectionStrings
{
    /// <summary>What a connection string names. Port 0 means no port was given.</summary>
    public sealed class Parts
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string Database { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>The URI's query parameters or any other key/value pairs, e.g. "sslmode".</summary>
        public Dictionary<string, string> Options { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Never throws: what can't be read is left empty.</summary>
    public static Parts Parse(string connectionString)
    {
        var text = (connectionString ?? string.Empty).Trim();
        return text.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase)
            ? ParseUri(text)
            : ParseKeyValue(text);
    }

    private static Parts ParseKeyValue(string text)
    {
        var parts = new Parts();
        foreach (var pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            var key = pair[..eq].Trim().Replace(" ", "").ToLowerInvariant();
            var value = pair[(eq + 1)..].Trim().Trim('"', '\'');
            switch (key)
            {
                case "host" or "server": parts.Host = value; break;
                case "port": parts.Port = int.TryParse(value, out var port) ? port : 0; break;
                case "database" or "db": parts.Database = value; break;
                case "username" or "userid" or "user" or "uid": parts.Username = value; break;
                case "password" or "pwd": parts.Password = value; break;
                default: parts.Options[pair[..eq].Trim()] = value; break;
            }
        }
        return parts;
    }

    private static Parts ParseUri(string text)
    {
        var parts = new Parts();
        var rest = text[(text.IndexOf("://", StringComparison.Ordinal) + 3)..];

        var query = rest.IndexOf('?');
        if (query >= 0)
        {
            foreach (var pair in rest[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) parts.Options[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
            rest = rest[..query];
        }

        var slash = rest.IndexOf('/');
        if (slash >= 0)
        {
            parts.Database = Uri.UnescapeDataString(rest[(slash + 1)..]);
            rest = rest[..slash];
        }

        // The password may itself hold an '@' only when escaped, so the last one ends the user part.
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            var user = rest[..at];
            rest = rest[(at + 1)..];
            var colon = user.IndexOf(':');
            parts.Username = Uri.UnescapeDataString(colon < 0 ? user : user[..colon]);
            parts.Password = colon < 0 ? string.Empty : Uri.UnescapeDataString(user[(colon + 1)..]);
        }

        // "[::1]:5432" keeps its brackets off the host; otherwise the last colon starts the port.
        var portColon = rest.StartsWith('[') ? rest.IndexOf("]:", StringComparison.Ordinal) + 1 : rest.LastIndexOf(':');
        if (portColon > 0)
        {
            parts.Port = int.TryParse(rest[(portColon + 1)..], out var port) ? port : 0;
            rest = rest[..portColon];
        }
        parts.Host = Uri.UnescapeDataString(rest.Trim('[', ']'));
        return parts;
    }
}
