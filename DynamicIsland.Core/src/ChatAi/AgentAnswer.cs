using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DynamicIsland.Core.ChatAi;

/// <summary>What the assistant says, plus the device actions it chose (if any).</summary>
public sealed record AgentAnswer(
    string Say,
    IReadOnlyList<AgentAction> Actions,
    bool Done,
    bool Listen = false)
{
    /// <summary>A conversational reply that does nothing.</summary>
    public static AgentAnswer Plain(string say) => new(say, Array.Empty<AgentAction>(), true);

    /// <summary>Whether this reply asks the device to do something.</summary>
    public bool HasActions => Actions.Count > 0;

    /// <summary>
    /// Reads the model's reply into its text and its device actions.
    /// Accepts strict JSON (<c>{"say":"…","actions":[…]}</c>) and falls back to plain
    /// text — models do not always honour the schema, and dropping a real reply or
    /// a real action over a formatting slip would be worse than recovering one.
    /// </summary>
    public static AgentAnswer Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Plain(string.Empty);

        var trimmed = text.Trim();

        // Strict JSON is tried first so a well-formed reply never goes through the brace scanner,
        // which could pick out a nested object instead of the outer one.
        if (TryParseObject(trimmed, out var say, out var actions, out var done, out var listen, out var sayReadable))
            return new AgentAnswer(Finish(say, actions, done, sayReadable), actions, done, listen);

        // Covers replies wrapped in prose or code fences: only the first balanced object is tried,
        // and if it fails the whole trimmed text becomes a plain reply.
        if (TryExtractObject(trimmed, out var embedded)
            && TryParseObject(embedded, out say, out actions, out done, out listen, out sayReadable))
            return new AgentAnswer(Finish(say, actions, done, sayReadable), actions, done, listen);

        return Plain(trimmed);
    }

    /// <summary>
    /// The text to keep when there is no usable <c>say</c>. A <c>say</c> that was
    /// missing or not a string yields no text, so the literal body never reaches
    /// the bubble or the drawer.
    /// </summary>
    private static string Finish(string say, IReadOnlyList<AgentAction> actions, bool done, bool sayReadable)
    {
        if (say.Length > 0) return say;
        // A reply that only acts stays silent, so no canned line is shown on top of the actions.
        if (actions.Count > 0) return string.Empty;
        // A non-string say, such as a number or object, yields empty text rather than the stock
        // wording.
        if (!sayReadable) return string.Empty;
        return done ? "Sudah kukerjakan." : "Aku belum bisa menyelesaikan ini.";
    }

    /// <summary><c>sayReadable</c> reports whether <c>say</c> was present as a readable string.</summary>
    private static bool TryParseObject(
        string json,
        out string say,
        out List<AgentAction> actions,
        out bool done,
        out bool listen,
        out bool sayReadable)
    {
        say = string.Empty;
        actions = new List<AgentAction>();
        done = true;
        listen = false;
        sayReadable = false;

        var trimmed = json.Trim();
        // Cheap gate before the parser; non-object bodies skip the exception path entirely.
        if (!trimmed.StartsWith('{') || !trimmed.EndsWith('}')) return false;

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            var hasSay = root.TryGetProperty("say", out var sayElement);
            var hasActions = root.TryGetProperty("actions", out _);
            // An object with neither key is some other JSON, so the caller falls back to showing
            // the raw text.
            if (!hasSay && !hasActions) return false;

            sayReadable = sayElement.ValueKind == JsonValueKind.String;
            say = sayReadable ? (sayElement.GetString() ?? string.Empty) : string.Empty;

            // Chained steps carry an explicit end marker. A missing or unreadable
            // flag still ends the chain — only `false` continues it.
            if (root.TryGetProperty("done", out var doneElement))
            {
                // Only a JSON false or the string "false" keeps the chain going; a string that is
                // not a boolean, like "maybe", counts as done.
                done = doneElement.ValueKind switch
                {
                    JsonValueKind.False => false,
                    JsonValueKind.String => !bool.TryParse(doneElement.GetString(), out var parsedDone) || parsedDone,
                    _ => true
                };
            }

            // A missing or unreadable flag is `false`.
            if (root.TryGetProperty("listen", out var listenElement))
            {
                listen = listenElement.ValueKind == JsonValueKind.True
                         || (listenElement.ValueKind == JsonValueKind.String
                             && bool.TryParse(listenElement.GetString(), out var parsedListen) && parsedListen);
            }

            if (root.TryGetProperty("actions", out var actionsElement)
                && actionsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in actionsElement.EnumerateArray())
                {
                    var action = AgentAction.FromJson(item);
                    // Actions the model wrote that read as Unknown are dropped one by one, so one bad
                    // entry does not lose the rest.
                    if (action.Kind != AgentActionKind.Unknown) actions.Add(action);
                }
            }

            // Either key makes the reply structured, even with an empty or non-string say or an
            // empty actions array, so it is not shown as raw JSON.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Pulls the first balanced <c>{…}</c> object out of prose wrapped around it.</summary>
    private static bool TryExtractObject(string text, out string json)
    {
        json = string.Empty;
        var start = text.IndexOf('{');
        if (start < 0) return false;

        var depth = 0;
        var inString = false;
        var escape = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            // Braces inside string values must not change the depth; escapes are tracked so \"
            // does not end the string.
            if (inString)
            {
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    // Depth starts at zero on the first '{', so the first return comes when the
                    // opening brace closes; text after it is ignored.
                    if (--depth == 0)
                    {
                        json = text[start..(i + 1)];
                        return true;
                    }
                    break;
            }
        }

        // An object that never closes, like a truncated reply, yields no match.
        return false;
    }

    /// <summary>
    /// Reads the <c>say</c> value off a reply that is still streaming in, before its
    /// braces have closed so the whole object cannot be parsed yet. Escape sequences are
    /// decoded; a partial trailing escape ends the text read so far.
    /// </summary>
    public static string PartialSay(string? json)
    {
        if (string.IsNullOrEmpty(json)) return string.Empty;
        var key = json.IndexOf("\"say\"", StringComparison.Ordinal);
        if (key < 0) return string.Empty;

        // Skips the five characters of "say" with its quotes, so the colon search starts after the
        // key.
        var colon = json.IndexOf(':', key + 5);
        if (colon < 0) return string.Empty;
        var open = json.IndexOf('"', colon + 1);
        if (open < 0) return string.Empty;

        var sb = new StringBuilder();
        for (var i = open + 1; i < json.Length; i++)
        {
            var c = json[i];
            if (c == '"') return sb.ToString();
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }

            // A lone trailing backslash means the escape has not fully arrived; the text so far is
            // returned.
            if (i + 1 >= json.Length) break;
            var esc = json[++i];
            switch (esc)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                // Carriage returns are dropped so \r\n shows as a single line break.
                case 'r': break;
                case 'u':
                    if (i + 4 >= json.Length) return sb.ToString();
                    if (!ushort.TryParse(json.AsSpan(i + 1, 4), System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out var code))
                        return sb.ToString();
                    sb.Append((char)code);
                    i += 4;
                    break;
                default:
                    sb.Append(esc); // \" \\ \/
                    break;
            }
        }

        return sb.ToString();
    }
}
