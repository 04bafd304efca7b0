/*
 * Turns the JSON text of the database-connections file into a DatabaseConnectionsConfig, or stops
 * at the first problem with a DatabaseConfigException whose message names the connection and key.
 * Load finds the file's folder and hands the text to Parse. Parse checks the top level, reads
 * placement and the backup directory, and builds each entry through Connection, which calls
 * Migrations for the nested policy. Only after every entry is built does Parse check that names
 * are unique and that each testConnection names another entry. The readers Text, Flag, Positive,
 * Strings and Map give null, false, the fallback or an empty collection for a missing or null key,
 * and throw on any other wrong JSON kind. One secrets list is passed through every Expand call, so
 * each value brought in from the environment ends up in the config once.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Reads the database-connections file:
/// <code>
/// { "placement": "any" | "localOnly", "backupDirectory": "backups",
///   "connections": [ { "name", "engine", "description", "enabled", "command", "args", "env",
///     "url", "headers", "tool" (query), "sqlArgument" (sql), "timeoutSeconds" (30),
///     "maxOutputChars" (20000),
///     "migrations": { "testConnection", "allowDestructive", "requireBackup",
///       "backupMaxAgeHours" (24), "timeoutSeconds" (300),
///       "backup": { "command": [...], "env": {...}, "extension" (sql), "timeoutSeconds" (600) } } } ] }
/// </code>
/// Each connection reaches its database through an MCP server: a stdio <c>command</c> or an
/// HTTP <c>url</c>, exactly one. <c>${env:NAME}</c> is expanded in command, args, env, url,
/// headers and the backup command and env; the values it brings in are the config's secrets.
/// A relative backup directory is taken from the file's folder.
/// </summary>
public static class DatabaseConnectionsFile
{
    /// <summary>
    /// The path is made absolute first, so even a bare file name yields its containing folder as
    /// the base directory.
    /// </summary>
    public static DatabaseConnectionsConfig Load(string path) =>
        Parse(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path))!);

    /// <summary>The config from JSON text; <paramref name="environ"/> replaces the process environment.</summary>
    public static DatabaseConnectionsConfig Parse(string json, string baseDirectory, IReadOnlyDictionary<string, string>? environ = null)
    {
        JsonElement root;
        try
        {
            // The JsonDocument is disposed when this block ends, so Clone copies the root out and
            // keeps it usable for the rest of the parse.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            root = document.RootElement.Clone();
        }
        catch (JsonException e)
        {
            // The parser's own message, which carries the position, is kept, and callers need to
            // catch only DatabaseConfigException.
            throw new DatabaseConfigException($"database connections file: not valid JSON ({e.Message})");
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new DatabaseConfigException("database connections file: the top level must be an object");
        }

        var secrets = new List<string>();
        // Matching is case-sensitive. A missing or null placement means any, so "LocalOnly" fails
        // while an absent key is accepted.
        var placement = Text(root, "placement", "file") switch
        {
            null or "any" => DataPlacement.Any,
            "localOnly" => DataPlacement.LocalOnly,
            var other => throw new DatabaseConfigException($"database connections file: unknown placement '{other}' (any or localOnly)"),
        };
        // Path.Combine returns an absolute backupDirectory unchanged, so only a relative one is
        // joined to the base. For example, base /etc/agent with "backups" gives
        // /etc/agent/backups, and "../dumps" is normalised by GetFullPath to /etc/dumps.
        var backupDirectory = Path.GetFullPath(Path.Combine(baseDirectory, Text(root, "backupDirectory", "file") ?? "backups"));

        var connections = new List<DatabaseConnection>();
        // A file with no connections key loads as an empty list rather than failing.
        if (root.TryGetProperty("connections", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array)
            {
                throw new DatabaseConfigException("database connections file: 'connections' must be a list");
            }

            foreach (var raw in list.EnumerateArray())
            {
                // Entries are built in file order, and the first bad entry ends the parse before
                // the name checks run.
                connections.Add(Connection(raw, environ, secrets));
            }
        }

        // The set holds every entry, disabled ones included, so a disabled and an enabled entry
        // may not share a name either.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var connection in connections)
        {
            if (!names.Add(connection.Name))
            {
                throw new DatabaseConfigException($"database connection '{connection.Name}': the name is used twice");
            }
        }

        // This runs after all names are known, so a test connection may be declared later in the
        // file. The set includes disabled entries, so this check does not require the test
        // connection to be enabled.
        foreach (var connection in connections)
        {
            if (connection.Migrations?.TestConnection is { } test
                && (test == connection.Name || !names.Contains(test)))
            {
                throw new DatabaseConfigException(
                    $"database connection '{connection.Name}': migrations.testConnection '{test}' must name another connection in the file");
            }
        }

        // The same secret reached through several variables or keys is kept once, under ordinal
        // comparison.
        return new DatabaseConnectionsConfig(connections, placement, backupDirectory, secrets.Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Validates one entry, expands ${env:…} only when the entry is enabled, and fills in defaults
    /// for the optional keys.
    /// </summary>
    private static DatabaseConnection Connection(JsonElement raw, IReadOnlyDictionary<string, string>? environ, List<string> secrets)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            throw new DatabaseConfigException("database connections file: every connection must be an object");
        }

        var name = Text(raw, "name", "connection");
        // Only a through z, 0 through 9, '-' and '_' are allowed, so "Main" and "my db" fail. The
        // name later becomes part of backup file names and of "database/" resource strings.
        if (string.IsNullOrEmpty(name) || !name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
        {
            throw new DatabaseConfigException("database connections file: every connection needs a name of lowercase letters, digits, '-' and '_'");
        }

        var where = $"database connection '{name}'";
        var engine = Text(raw, "engine", where);
        if (string.IsNullOrWhiteSpace(engine))
        {
            throw new DatabaseConfigException($"{where}: 'engine' is required (e.g. postgres, mysql, sqlite)");
        }

        // Only a literal JSON false disables an entry. A missing key, null, true or any other
        // kind, such as the string "false", leaves it enabled.
        var enabled = !raw.TryGetProperty("enabled", out var flag) || flag.ValueKind != JsonValueKind.False;
        var command = Text(raw, "command", where);
        var url = Text(raw, "url", where);
        // Both keys present or both missing fail alike. The test looks at the raw text, before any
        // expansion.
        if ((command is null) == (url is null))
        {
            throw new DatabaseConfigException($"{where}: set exactly one of 'command' or 'url'");
        }

        // Disabled entries are kept but not expanded, so they may name unset variables.
        var expand = enabled ? (Func<string, string, string>)((value, key) => Expand(value, $"{where}: '{key}'", environ, secrets)) : (value, _) => value;
        // Each value is expanded under its own key, so an unset variable is reported as, for
        // example, "database connection 'main': 'url': environment variable 'X' is not set".
        command = command is null ? null : expand(command, "command");
        url = url is null ? null : expand(url, "url");
        if (enabled && url is not null
            && (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https")))
        {
            throw new DatabaseConfigException($"{where}: 'url' must be an absolute http or https URL");
        }

        // Only list items and the values of env and headers are expanded. Their keys are taken as
        // written.
        var args = Strings(raw, "args", where).Select(a => expand(a, "args")).ToList();
        var env = Map(raw, "env", where).ToDictionary(p => p.Key, p => expand(p.Value, "env"), StringComparer.Ordinal);
        var headers = Map(raw, "headers", where).ToDictionary(p => p.Key, p => expand(p.Value, "headers"), StringComparer.Ordinal);
        // An absent or null migrations key means the connection takes no migrations. The same
        // expand function is passed along, so a disabled entry's backup command also stays
        // unexpanded.
        var migrations = raw.TryGetProperty("migrations", out var m) && m.ValueKind != JsonValueKind.Null
            ? Migrations(m, where, expand)
            : null;

        // The engine is trimmed and lowercased. The description defaults to empty, tool to "query"
        // and sqlArgument to "sql". The timeout accepts fractions such as 2.5 seconds, while
        // maxOutputChars drops its fraction, so 100.7 becomes 100.
        return new DatabaseConnection(
            name,
            engine.Trim().ToLowerInvariant(),
            Text(raw, "description", where) ?? string.Empty,
            enabled,
            command,
            args,
            env,
            url,
            headers,
            Text(raw, "tool", where) ?? "query",
            Text(raw, "sqlArgument", where) ?? "sql",
            TimeSpan.FromSeconds(Positive(raw, "timeoutSeconds", 30, where)),
            (int)Positive(raw, "maxOutputChars", 20_000, where),
            migrations);
    }

    /// <summary>
    /// Reads the migration policy of one connection. The backup block is optional, but
    /// requireBackup may not be set without it.
    /// </summary>
    private static DatabaseMigrations Migrations(JsonElement raw, string where, Func<string, string, string> expand)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            throw new DatabaseConfigException($"{where}: 'migrations' must be an object");
        }

        DatabaseBackup? backup = null;
        if (raw.TryGetProperty("backup", out var b) && b.ValueKind != JsonValueKind.Null)
        {
            if (b.ValueKind != JsonValueKind.Object)
            {
                throw new DatabaseConfigException($"{where}: 'migrations.backup' must be an object");
            }

            // A missing command key gives an empty list, which fails here just like an empty array
            // or a blank first element. The first element is the program and the rest are its
            // arguments.
            var command = Strings(b, "command", where).Select(a => expand(a, "migrations.backup.command")).ToList();
            if (command.Count == 0 || string.IsNullOrWhiteSpace(command[0]))
            {
                throw new DatabaseConfigException($"{where}: 'migrations.backup.command' must list the dump program and its arguments");
            }

            // Leading dots are dropped, so ".sql" and "sql" are the same. Only ASCII letters and
            // digits may remain, so "tar.gz" fails because of its inner dot.
            var extension = (Text(b, "extension", where) ?? "sql").TrimStart('.');
            if (extension.Length == 0 || !extension.All(char.IsAsciiLetterOrDigit))
            {
                throw new DatabaseConfigException($"{where}: 'migrations.backup.extension' must be letters and digits");
            }

            backup = new DatabaseBackup(
                command,
                Map(b, "env", where).ToDictionary(p => p.Key, p => expand(p.Value, "migrations.backup.env"), StringComparer.Ordinal),
                extension,
                TimeSpan.FromSeconds(Positive(b, "timeoutSeconds", 600, where)));
        }

        // This pairing fails at load time rather than when a migration is applied. Here
        // backupMaxAgeHours defaults to 24 and timeoutSeconds to 300.
        var requireBackup = Flag(raw, "requireBackup", where);
        if (requireBackup && backup is null)
        {
            throw new DatabaseConfigException($"{where}: 'migrations.requireBackup' needs 'migrations.backup'");
        }

        // testConnection is taken as written here. Parse checks it against the other names once
        // every entry is read.
        return new DatabaseMigrations(
            Text(raw, "testConnection", where),
            Flag(raw, "allowDestructive", where),
            backup,
            requireBackup,
            TimeSpan.FromHours(Positive(raw, "backupMaxAgeHours", 24, where)),
            TimeSpan.FromSeconds(Positive(raw, "timeoutSeconds", 300, where)));
    }

    /// <summary>
    /// A number or boolean is rejected rather than converted. An empty string comes back as "", not
    /// null, so a "??" default does not replace it.
    /// </summary>
    private static string? Text(JsonElement raw, string key, string where)
    {
        if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : throw new DatabaseConfigException($"{where}: '{key}' must be a string");
    }

    /// <summary>
    /// A missing key, null or false all read as false. A string "true" is rejected.
    /// </summary>
    private static bool Flag(JsonElement raw, string key, string where) =>
        raw.TryGetProperty(key, out var value) && value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False or JsonValueKind.Null => false,
            _ => throw new DatabaseConfigException($"{where}: '{key}' must be true or false"),
        };

    /// <summary>
    /// Zero and negative values are rejected, so 0 cannot stand for "no limit". Fractions pass
    /// through as doubles.
    /// </summary>
    private static double Positive(JsonElement raw, string key, double fallback, string where)
    {
        if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return fallback;
        }

        return value.ValueKind == JsonValueKind.Number && value.GetDouble() is > 0 and var number
            ? number
            : throw new DatabaseConfigException($"{where}: '{key}' must be a positive number");
    }

    /// <summary>
    /// Every element is checked before any is read, so a single number in the list fails the whole
    /// key. An empty array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement raw, string key, string where)
    {
        if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return [];
        }

        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String))
        {
            throw new DatabaseConfigException($"{where}: '{key}' must be a list of strings");
        }

        return value.EnumerateArray().Select(v => v.GetString()!).ToList();
    }

    /// <summary>
    /// Keys are kept exactly as written and compared ordinally.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Map(JsonElement raw, string key, string where)
    {
        if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return new Dictionary<string, string>();
        }

        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Any(p => p.Value.ValueKind != JsonValueKind.String))
        {
            throw new DatabaseConfigException($"{where}: '{key}' must map names to strings");
        }

        return value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
    }

    /// <summary>
    /// Replaces each <c>${env:NAME}</c>; an unset variable fails the file. Substituted values are
    /// never rescanned, and each one is recorded as a secret.
    /// </summary>
    private static string Expand(string text, string where, IReadOnlyDictionary<string, string>? environ, List<string> secrets)
    {
        // The text is consumed from the left. For "u=${env:U};p=${env:P}" with U=app and P=s3cret,
        // the first pass appends "u=" and "app" and leaves ";p=${env:P}". The second pass appends
        // ";p=" and "s3cret". The final Append adds the empty remainder.
        var result = new StringBuilder();
        var rest = text;
        // The closing brace is searched from the opening marker onward, so an earlier '}' does not
        // count. An opening marker with no brace after it ends the loop and is copied out as
        // literal text.
        while (rest.IndexOf("${env:", StringComparison.Ordinal) is var start and >= 0
               && rest.IndexOf('}', start) is var end and >= 0)
        {
            // Six is the length of "${env:". In "a${env:PW}b", start is 1 and end is 9, so the
            // variable is rest[7..9], which is "PW".
            var variable = rest[(start + 6)..end];
            var value = environ is null
                ? Environment.GetEnvironmentVariable(variable)
                : environ.GetValueOrDefault(variable);
            // Only a missing variable fails. One set to the empty string counts as set and expands
            // to nothing.
            if (value is null)
            {
                throw new DatabaseConfigException(
                    string.Create(CultureInfo.InvariantCulture, $"{where}: environment variable '{variable}' is not set"));
            }

            // Empty values are not recorded, and DatabaseToolContext.Redact later skips values
            // that are too short as well.
            if (value.Length > 0)
            {
                secrets.Add(value);
            }

            // Scanning resumes after the closing brace, so the text just appended is never
            // searched for another marker.
            result.Append(rest, 0, start).Append(value);
            rest = rest[(end + 1)..];
        }

        return result.Append(rest).ToString();
    }
}
