/*
 * Turns a JSON tree of editor nodes (text runs, line breaks, and block or inline elements) into
 * newline-separated plain text. The string entry points parse with JsonDocument into
 * ContentEditableNode lists via ParseNodes, then hand the list to the list overload, which drives
 * a fresh LineBuilder. Walk fills an open line, breaks commit lines, block elements close the
 * inline run around their children, and Result joins the lines. Malformed or wrongly shaped JSON
 * gives null or false instead of throwing.
 */
using System.Text.Json;

namespace DORROVAN.Shared.Data;

public static class ContentEditableText
{
    public static string? ToPlainText(string nodesJson)
    {
        if (string.IsNullOrWhiteSpace(nodesJson))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(nodesJson);
            // An object or scalar root returns null, the same as unparsable input.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            return ToPlainText(ParseNodes(doc.RootElement));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a serialized <c>{"id":"…","nodes":[…]}</c> block envelope into its
    /// block id and plain-text projection.
    /// </summary>
    /// <returns>
    /// <c>false</c> if <paramref name="json"/> is not a well-formed block envelope;
    /// <paramref name="blockId"/> and <paramref name="text"/> are then empty.
    /// </returns>
    public static bool TryReadSerializedBlock(string json, out string blockId, out string text)
    {
        blockId = "";
        text = "";
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            if (!root.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                return false;
            var id = idEl.GetString();
            // An empty id fails like a missing one, so a true result always carries a non-empty
            // id.
            if (string.IsNullOrEmpty(id))
                return false;
            if (!root.TryGetProperty("nodes", out var nodesEl) || nodesEl.ValueKind != JsonValueKind.Array)
                return false;

            blockId = id;
            text = ToPlainText(ParseNodes(nodesEl));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string ToPlainText(IReadOnlyList<ContentEditableNode> nodes)
    {
        var builder = new LineBuilder();
        builder.Walk(nodes);
        return builder.Result();
    }

    private static List<ContentEditableNode> ParseNodes(JsonElement array)
    {
        var list = new List<ContentEditableNode>();
        foreach (var item in array.EnumerateArray())
        {
            // Non-object entries are skipped, and so is any kind the switch does not list,
            // including a missing or non-string kind.
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            var kind = item.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                ? kindEl.GetString() ?? ""
                : "";
            switch (kind)
            {
                case "text":
                    list.Add(ContentEditableNode.TextNode(
                        item.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String
                            ? textEl.GetString() ?? ""
                            : ""));
                    break;
                case "br":
                    list.Add(ContentEditableNode.Br());
                    break;
                case "el":
                    // is_block counts only as a literal JSON true, so a string "true" or 1 leaves
                    // the element inline; missing children become an empty list so Walk never gets
                    // null.
                    list.Add(new ContentEditableNode
                    {
                        Kind = "el",
                        IsBlock = item.TryGetProperty("is_block", out var lineEl) && lineEl.ValueKind == JsonValueKind.True,
                        Children = item.TryGetProperty("children", out var childrenEl) && childrenEl.ValueKind == JsonValueKind.Array
                            ? ParseNodes(childrenEl)
                            : new List<ContentEditableNode>()
                    });
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Accumulates the current line and its completed siblings.
    /// <c>_current == null</c> means no line is open yet; an empty string means a
    /// line is open but has no text.
    /// </summary>
    private sealed class LineBuilder
    {
        private readonly List<string> _lines = new();
        private string? _current;

        public void Walk(IReadOnlyList<ContentEditableNode> nodes)
        {
            foreach (var node in nodes)
            {
                switch (node.Kind)
                {
                    case "text":
                        AppendText(node.Text);
                        break;
                    case "br":
                        Break();
                        break;
                    // A block element ends inline text before and after itself, so its content
                    // lands on its own lines; inline elements fall to default and splice their
                    // children into the current line.
                    case "el" when node.IsBlock:
                        CloseInlineRun();
                        Walk(node.Children);
                        CloseInlineRun();
                        break;
                    default:
                        Walk(node.Children);
                        break;
                }
            }
        }

        public string Result()
        {
            // Flushes a pending non-empty line but drops an open empty one, so a trailing br adds
            // nothing: [text "a", br] gives "a".
            CloseInlineRun();
            var text = string.Join("\n", _lines);
            // A trailing empty line is kept visible by an extra line break.
            if (_lines.Count > 0 && _lines[^1].Length == 0)
                text += "\n";
            return text;
        }

        private void AppendText(string text)
        {
            int start = 0;
            // Runs one past the end so the segment after the last newline is appended without a
            // break: "a\n\nb" leaves lines "a" and "" with "b" still open.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] != '\n')
                    continue;

                Append(text[start..i]);
                if (i < text.Length)
                    Break();

                start = i + 1;
            }
        }

        private void Append(string run)
        {
            // An empty run opens a line (null becomes "") without changing text already there.
            if (run.Length == 0)
            {
                _current ??= "";
                return;
            }

            _current = (_current ?? "") + run;
        }

        private void Break()
        {
            // Commits even when no line was open, so a leading br yields an empty first line: [br,
            // text "a"] gives "\na".
            _lines.Add(_current ?? "");
            _current = "";
        }

        private void CloseInlineRun()
        {
            // Unlike Break, this drops an empty open line, so adjacent block boundaries never add
            // blank lines.
            if (_current is { Length: > 0 })
                _lines.Add(_current);
            _current = null;
        }
    }
}
