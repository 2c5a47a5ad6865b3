/*
 * Reads bsm.plan into an ordered list of PlanChange records, and turns one change back into a plan
 * line with FormatChange. Malformed lines are collected as messages rather than stopping the load.
 * Load walks the lines in order: it splits off the note, attaches each @tag line to the change
 * above it, parses every other line through Parse and LineRegex, and checks it against the names
 * seen so far. Because names only grows as lines are read, a change can require only earlier
 * changes, so plan order is also dependency order. FormatChange writes the same grammar Parse
 * reads.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Badger.SqlMigrate.Core.Plan;

/// <summary>
/// The values combine as bits: a change marked both !notx and !irreversible has the value 3.
/// </summary>
[Flags]
public enum ChangeFlags
{
    None = 0,
    NoTransaction = 1,
    Irreversible = 2,
}

/// <summary>One change line of bsm.plan; Line is its 1-based line number (0 for a change not read from a file).</summary>
public sealed record PlanChange(string Name, IReadOnlyList<string> Requires, ChangeFlags Flags, DateTimeOffset? Timestamp, string? Author, string? Note, int Line)
{
    /// <summary>The names of the <c>@tag</c> lines that follow this change.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>bsm.plan: <c>name [requires ...] !notx !irreversible @timestamp author  # note</c>, <c>@tag</c> lines, comments.</summary>
public sealed partial class PlanFile
{
    /// <summary>
    /// FormatChange always writes this form; the other two entries in TimestampFormats are only
    /// accepted on read, for an explicit offset or fractional seconds.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private static readonly string[] TimestampFormats = [TimestampFormat, "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];

    /// <summary>The comment lines a new plan starts with.</summary>
    public const string Header =
        "# Badger SQL Migrate plan: one change per line, in deploy order.\n" +
        "#   name [requires ...] !notx !irreversible @timestamp author  # note\n" +
        "#   @tag                                                       (tags the change above)\n" +
        "# Merged with git's union driver (see .gitattributes), so concurrent additions never conflict.\n" +
        "# Run 'bsm plan check' after merging.\n\n";

    public IReadOnlyList<PlanChange> Changes { get; }

    /// <summary>Malformed lines, as messages naming their line number.</summary>
    public IReadOnlyList<string> Problems { get; }

    private PlanFile(IReadOnlyList<PlanChange> changes, IReadOnlyList<string> problems)
    {
        Changes = changes;
        Problems = problems;
    }

    public static PlanFile Load(string path)
    {
        if (!File.Exists(path))
            throw new MigrationException($"No {Path.GetFileName(path)} found in '{Path.GetDirectoryName(Path.GetFullPath(path))}'. Run 'bsm init' or pass --project <dir>.");

        var changes = new List<PlanChange>();
        var problems = new List<string>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // The BOM is removed before splitting, so the first line's name cannot start with it.
        // Splitting on '\n' alone leaves any '\r' at the end of a line, and the Trim below removes
        // it.
        var lines = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Blank and comment lines still advance the count, so the numbers in messages match an
            // editor's line numbers.
            var number = i + 1;
            var text = lines[i].Trim();
            if (text.Length == 0 || text[0] == '#') continue;
            void Problem(string message) => problems.Add($"bsm.plan line {number}: {message}");

            // text is trimmed and does not start with '#', so any match is at index 1 or later and
            // body always keeps at least one character for body[0] below. For example, "a  # b"
            // gives body "a" and note "b", while "a#b" has no note.
            var noteAt = NoteRegex().Match(text);
            var note = noteAt.Success ? text[(noteAt.Index + noteAt.Length)..].Trim() : null;
            var body = noteAt.Success ? text[..noteAt.Index].TrimEnd() : text;

            // A rejected tag leaves the changes untouched. Tags must be unique across the whole
            // plan, not only within one change. The last change is replaced through 'with' because
            // Tags is init-only.
            if (body[0] == '@')
            {
                var tag = body[1..];
                if (!IsValidName(tag)) Problem($"'{body}' is not a valid tag.");
                else if (changes.Count == 0) Problem($"tag '@{tag}' comes before any change.");
                else if (!tags.Add(tag)) Problem($"duplicate tag '@{tag}'.");
                else changes[^1] = changes[^1] with { Tags = [.. changes[^1].Tags, tag] };
                continue;
            }

            var (parsed, error) = Parse(body, note, number);
            if (parsed is null)
            {
                Problem($"cannot read '{body}': {error}");
                continue;
            }
            // A duplicate is reported and dropped, so later requires of that name refer to its
            // first occurrence.
            if (!names.Add(parsed.Name))
            {
                Problem($"duplicate change '{parsed.Name}'.");
                continue;
            }
            // names already holds this change's own name from the Add above, so the second
            // condition is what reports a change requiring itself. The change is still added when
            // its requires are bad.
            foreach (var required in parsed.Requires.Where(r => !names.Contains(r) || r == parsed.Name))
                Problem($"'{parsed.Name}' requires '{required}', which is not an earlier change.");
            changes.Add(parsed);
        }
        return new PlanFile(changes, problems);
    }

    /// <summary>
    /// Linear search using ordinal comparison; returns -1 when no change has the name.
    /// </summary>
    public int IndexOf(string name)
    {
        for (var i = 0; i < Changes.Count; i++)
            if (string.Equals(Changes[i].Name, name, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>Letters, digits, '-', '_' and '.', starting with neither '.' nor '-', so a name is always a plain folder name.</summary>
    public static bool IsValidName(string name) => NameRegex().IsMatch(name);

    /// <summary>
    /// For example, a change x requiring a and b, with both flags, author "ops team" and note "n",
    /// becomes "x [a b] !notx !irreversible ops_team  # n", plus " @" and the timestamp after the
    /// flags when one is set.
    /// </summary>
    public static string FormatChange(PlanChange change)
    {
        var line = new StringBuilder(change.Name);
        if (change.Requires.Count > 0) line.Append(" [").AppendJoin(' ', change.Requires).Append(']');
        if (change.Flags.HasFlag(ChangeFlags.NoTransaction)) line.Append(" !notx");
        if (change.Flags.HasFlag(ChangeFlags.Irreversible)) line.Append(" !irreversible");
        // The value is converted to UTC first, so the literal 'Z' in the format is true.
        if (change.Timestamp is { } timestamp) line.Append(" @").Append(timestamp.UtcDateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture));
        // The author is one field of the line, so whitespace inside it would split it.
        if (!string.IsNullOrWhiteSpace(change.Author)) line.Append(' ').Append(WhitespaceRegex().Replace(change.Author.Trim(), "_"));
        // A line break in the note would start a new plan line.
        if (!string.IsNullOrWhiteSpace(change.Note)) line.Append("  # ").Append(change.Note.ReplaceLineEndings(" ").Trim());
        return line.ToString();
    }

    /// <summary>The change a line names, or why it cannot be read.</summary>
    private static (PlanChange? Change, string? Error) Parse(string body, string? note, int number)
    {
        // The regex needs a name without whitespace or brackets, then at most one [...] group,
        // then words with no brackets. So a second group, or a bracket inside a word, fails the
        // whole match.
        var match = LineRegex().Match(body);
        if (!match.Success)
            return (null, body.Contains('[', StringComparison.Ordinal) && !body.Contains(']', StringComparison.Ordinal) ? "unclosed '['." : "expected 'name [requires ...] !flags @timestamp author'.");
        var name = match.Groups["name"].Value;
        var requires = Words(match.Groups["requires"].Value);
        // The name is checked first, then each require in order, and only the first invalid one is
        // reported.
        if (requires.Prepend(name).FirstOrDefault(n => !IsValidName(n)) is { } invalid) return (null, $"'{invalid}' is not a valid change name.");

        var flags = ChangeFlags.None;
        DateTimeOffset? timestamp = null;
        string? author = null;
        // The words may come in any order. A repeated flag only sets its bit again, and a later
        // timestamp replaces an earlier one. Only one plain word is allowed, and it becomes the
        // author.
        foreach (var word in Words(match.Groups["rest"].Value))
        {
            if (word == "!notx") flags |= ChangeFlags.NoTransaction;
            else if (word == "!irreversible") flags |= ChangeFlags.Irreversible;
            else if (word[0] == '!') return (null, $"unknown flag '{word}' (known: !notx, !irreversible).");
            else if (word[0] == '@')
            {
                // AssumeUniversal reads a value with no offset as UTC, and ToUniversalTime
                // normalizes any offset, so 14:00+02:00 is stored as 12:00 UTC.
                if (!DateTimeOffset.TryParseExact(word[1..], TimestampFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                    return (null, $"'{word}' is not a timestamp like @2026-01-31T12:00:00Z.");
                timestamp = parsed.ToUniversalTime();
            }
            else if (author is not null) return (null, $"unexpected '{word}' after the author.");
            else author = word;
        }
        // An empty note, as in "a #", is stored as null.
        return (new PlanChange(name, requires, flags, timestamp, author, string.IsNullOrEmpty(note) ? null : note, number), null);
    }

    /// <summary>
    /// A null separator array splits on any whitespace, and empty entries are dropped, so runs of
    /// spaces or tabs count as one separator.
    /// </summary>
    private static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$")]
    private static partial Regex NameRegex();

    [GeneratedRegex(@"^(?<name>[^\s\[\]]+)\s*(?:\[(?<requires>[^\[\]]*)\])?(?<rest>(?:\s+[^\s\[\]]+)*)$")]
    private static partial Regex LineRegex();

    // The note starts at the first '#' that follows whitespace.
    [GeneratedRegex(@"\s#")]
    private static partial Regex NoteRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
