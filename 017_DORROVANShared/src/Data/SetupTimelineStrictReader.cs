using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The whole-document page's strict, versioned source of truth. Every fault
/// lands -- none fixed, dropped or defaulted. READ does not alter the text;
/// MIGRATE may alter it. WRITE gives back canonical text. AUDIT never throws
/// on bad data.
/// </summary>
public static class SetupTimelineStrictReader
{
  public const int CurrentVersion = 1;
  public const int MaxIssues = 1000;

  /// <summary>
  /// This is the ceiling used when READ and WRITE throw. It is smaller than MaxIssues, the default
  /// for a standalone audit.
  /// </summary>
  private const int ThrowIssues = 100;

  /// <summary>
  /// This bounds the remove-and-retry passes for a single object. Reaching it adds one "limit"
  /// issue and abandons that object.
  /// </summary>
  private const int MaxAttemptsPerObject = 32;

  /// <summary>
  /// The runtime's wording of the one fault kind the JSON model cannot
  /// tell apart by kind — an object member with no match in the model
  /// shows a property name where any other mismatch shows a type.
  /// </summary>
  private const string UnmappedMemberText =
    "could not be mapped to any .NET member";

  private const string UnmappedMemberKey =
    "UnmappedJsonProperty, ";

  internal static JsonSerializerOptions CreateStrictOptions()
  {
    var options = new JsonSerializerOptions
    {
      TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
      UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
      RespectNullableAnnotations = true,
      AllowOutOfOrderMetadataProperties = true,
      AllowDuplicateProperties = false,
    };
    options.MakeReadOnly();
    return options;
  }

  private static readonly JsonDocumentOptions StrictDocument = new()
  {
    AllowDuplicateProperties = false,
  };

  /// <summary>
  /// The strict reader, as a standalone options object: unmapped members
  /// refused, nullable annotations respected (a non-nullable member rejects
  /// explicit <c>null</c>), duplicate properties refused, and nothing
  /// defaulted. Required members are checked by <see cref="Audit"/>, which
  /// Throw-READ calls first; malformed text surfaces from the reader as a
  /// <c>JsonException</c>.
  /// </summary>
  public static JsonSerializerOptions StrictOptions { get; } = CreateStrictOptions();

  private static void WriteRules(JsonTypeInfo info)
  {
    // Only object types from the model's own assembly get these rules; library types are left
    // untouched.
    if (info.Kind != JsonTypeInfoKind.Object ||
        info.Type.Assembly != typeof(SetupTimeline).Assembly)
    {
      return;
    }

    foreach (var property in info.Properties)
    {
      if (property.IsRequired)
      {
        // A required member is never omitted.
        property.ShouldSerialize = static (_, _) => true;
      }
      else if (info.Type == typeof(GridRender) &&
          property.Name == "board")
      {
        // `boardUid` alone (a reference without its inline fallback)
        // writes back as itself; a board-carrying render writes its board.
        property.ShouldSerialize = static (value, member) =>
          member is not null || ((GridRender)value).BoardUid is not null;
      }
    }
  }

  /// <summary>
  /// READ with every rule enforced and every other defect an error.
  /// Unmapped members, missing required members and non-nullable nulls
  /// surface as <see cref="SetupTimelineFormatException"/>, whose
  /// <c>Issues</c> is the audit; invalid text surfaces the same way.
  /// </summary>
  public static SetupTimeline Read(string json)
  {
    // The audit runs before deserializing, so that every fault is reported together, capped at
    // ThrowIssues rather than MaxIssues.
    var audit = Audit(json, ThrowIssues);
    if (audit.Count > 0)
    {
      throw new SetupTimelineFormatException(audit);
    }

    try
    {
      return JsonSerializer.Deserialize<SetupTimeline>(json, StrictOptions) ??
        throw new SetupTimelineFormatException(
          [new SetupTimelineIssue("$", "parse", "the timeline is JSON null")]);
    }
    catch (Exception ex) when (IsSerializerFailure(ex))
    {
      throw new SetupTimelineFormatException(
        [new SetupTimelineIssue("$", "parse", FirstLine(ex.Message))]);
    }
  }

  /// <summary>
  /// <c>WRITE(READ(MIGRATE(text)))</c>.
  /// </summary>
  public static string Canonical(string json) => Write(Read(SetupTimelineMigration.Apply(json)));

  /// <summary>
  /// The canonical text of a timeline: the model's member order, ECMAScript
  /// number formatting, its omission rule — a null optional member
  /// omitted, `boardUid` kept when `board` is null. Never auto-fixes: a
  /// timeline the next READ rejects is refused here first
  /// (<see cref="SetupTimelineFormatException"/>).
  /// </summary>
  public static string Write(SetupTimeline timeline)
  {
    // The standard serializer refuses an unpaired surrogate. Checking first reports it with a
    // model path instead of a serializer message.
    var bad = UnpairedSurrogateAt(timeline, "$");
    if (bad is not null)
    {
      throw new SetupTimelineFormatException(
      [
        new SetupTimelineIssue(bad, "write",
          "the string holds an unpaired UTF-16 surrogate"),
      ]);
    }

    string json;
    IReadOnlyList<SetupTimelineIssue> audit;
    try
    {
      // Serializing to a node first allows the member reorder before the text is produced.
      var root = JsonSerializer.SerializeToNode(timeline, WriteOptions) ??
        throw new SetupTimelineFormatException(
          [new SetupTimelineIssue("$", "write", "the timeline serialized to null")]);

      // A uniform-faces place card moves its `Faces` array next to
      // `FromPosYMm`. Member order in the written text is significant.
      PlaceUniformFacesAfterSpot(root);

      var text = new StringBuilder();
      WriteLikeJsonStringify(root, text);
      json = text.ToString();
    }
    catch (Exception ex) when (IsSerializerFailure(ex))
    {
      throw new SetupTimelineFormatException(
        [new SetupTimelineIssue("$", "write", FirstLine(ex.Message))]);
    }

    // The written text is audited again, so WRITE never returns text that the next READ would
    // reject.
    audit = Audit(json, ThrowIssues);
    if (audit.Count > 0)
    {
      throw new SetupTimelineFormatException(audit);
    }
    return json;
  }

  /// <summary>
  /// Every fault in the document, as an ordered list; this never throws on
  /// bad data.
  ///
  /// Found in a round: each faulting member is recorded, then removed from a
  /// copy of the node (a faulting element leaves its array), and the copy is
  /// validated again — so one removal may surface what was nested under it.
  /// A round ends when a pass is clean, or when removing finds nothing to
  /// remove (that leftover is recorded as its own fault, never looped on).
  /// </summary>
  public static IReadOnlyList<SetupTimelineIssue> Audit(string json, int maxIssues = MaxIssues)
  {
    var issues = new IssueList(maxIssues);

    JsonNode? node;
    try
    {
      node = JsonNode.Parse(json, documentOptions: StrictDocument);
    }
    catch (Exception ex) when (IsSerializerFailure(ex))
    {
      issues.Add(new SetupTimelineIssue("$", "parse", FirstLine(ex.Message)));
      return issues.Items;
    }

    if (node is not JsonObject root)
    {
      issues.Add(new SetupTimelineIssue("$", "parse", "the timeline is not a JSON object"));
      return issues.Items;
    }

    var steps = root["Steps"] as JsonArray;

    // Root members first: the contract's one root object; its own round.
    var rootCopy = new JsonObject();
    // Steps is replaced with an empty array in the copy, so the root round reports only root
    // members. Each step then gets its own round below, with its own paths.
    foreach (var (name, value) in root)
    {
      rootCopy[name] = name == "Steps" && value is JsonArray ?
        new JsonArray() :
        value?.DeepClone();
    }

    Collect<SetupTimeline>(rootCopy, "$", issues);

    // A mismatched Version is one error; the model still describes version 1
    // and the members are audited against it.
    if (root["Version"] is JsonValue version &&
        version.TryGetValue<int>(out var number) &&
        number != CurrentVersion)
    {
      issues.Add(new SetupTimelineIssue("$.Version", "version",
        $"Version {number}; the model describes Version {CurrentVersion}"));
    }

    if (steps is null)
    {
      return issues.Items;
    }

    // Steps next: each by its exact $type. An unknown type is one error and
    // its members are not audited.
    var kinds = StrictOptions.GetTypeInfo(typeof(SetupStep)).PolymorphismOptions!
      .DerivedTypes
      .Select(static derived => (string)derived.TypeDiscriminator!)
      .ToHashSet(StringComparer.Ordinal);

    for (var index = 0; index < steps.Count && !issues.Full; index++)
    {
      var path = $"$.Steps[{index}]";
      try
      {
        if (steps[index] is not JsonObject stepNode)
        {
          issues.Add(new SetupTimelineIssue(path, "wrong-type",
            "a step is not a JSON object"));
          continue;
        }

        if (stepNode["$type"] is not JsonValue kindNode || !kindNode.TryGetValue<string>(out var kind))
        {
          issues.Add(new SetupTimelineIssue(path, "missing-type",
            "the step has no string '$type'"));
          continue;
        }

        if (!kinds.Contains(kind))
        {
          issues.Add(new SetupTimelineIssue($"{path}.$type", "unknown-type",
            $"unknown step kind '{kind}'"));
          continue;
        }

        var step = Collect<SetupStep>((JsonObject)stepNode.DeepClone(), path, issues);
        if (step is null)
        {
          continue;
        }

        // Cross-member checks run only on a step that deserialized cleanly after its own round.
        foreach (var cross in step.CrossMemberIssues())
        {
          issues.Add(new SetupTimelineIssue(path, "cross-member", cross));
        }
      }
      catch (Exception ex) when (IsSerializerFailure(ex))
      {
        // Defensive, per step: a fault surfaces as an issue, never as an
        // exception out of Audit.
        issues.Add(new SetupTimelineIssue(path, "parse", FirstLine(ex.Message)));
      }
    }

    return issues.Items;
  }

  // MARK: - WRITE

  /// <summary>A place card whose faces are all the same value (or that has
  /// at most one face) writes `Faces` right after `FromPosYMm`; a mixed
  /// array writes in place. Same keys, same values — only the order.</summary>
  private static void PlaceUniformFacesAfterSpot(JsonNode root)
  {
    if (root["Steps"] is not JsonArray steps)
    {
      return;
    }

    foreach (var step in steps.OfType<JsonObject>())
    {
      if (step["$type"]?.GetValue<string>() !=
        "DORROVAN.Shared.Data.PlaceCardStep, WelroTo")
      {
        continue;
      }

      if (step["Faces"] is not JsonArray faces ||
        !step.ContainsKey("FromPosYMm"))
      {
        continue;
      }

      // A bool? sequence with at most one distinct value, or an array of at most one face, counts
      // as uniform.
      if (faces.Count > 1 &&
        faces.Select(static face => face?.GetValue<bool>())
          .Distinct()
          .Count() > 1)
      {
        continue;
      }

      // Removing and reinserting keeps the same key and value and changes only its position.
      step.Remove("Faces");
      var after = step.IndexOf("FromPosYMm") + 1;
      step.Insert(after, "Faces", faces);
    }
  }

  /// <summary>
  /// The canonical text of an arbitrary node: keys in <c>JSON.stringify</c>
  /// order (insertion order), compact separators, ECMAScript numbers and
  /// strings. Refuses a non-finite number.
  /// </summary>
  internal static string JsonStringify(JsonNode node)
  {
    var text = new StringBuilder();
    WriteLikeJsonStringify(node, text);
    return text.ToString();
  }

  internal static string JsNumber(double d)
  {
    var text = new StringBuilder();
    WriteJsNumber(d, text);
    return text.ToString();
  }

  private static void WriteLikeJsonStringify(JsonNode? node, StringBuilder sb)
  {
    switch (node)
    {
      case null:
        sb.Append("null");
        break;
      case JsonObject obj:
        sb.Append('{');
        var first = true;
        foreach (var (key, value) in obj)
        {
          if (!first)
          {
            sb.Append(',');
          }

          first = false;
          WriteJsString(key, sb);
          sb.Append(':');
          WriteLikeJsonStringify(value, sb);
        }
        sb.Append('}');
        break;
      case JsonArray array:
        sb.Append('[');
        for (var index = 0; index < array.Count; index++)
        {
          if (index > 0)
          {
            sb.Append(',');
          }

          WriteLikeJsonStringify(array[index], sb);
        }
        sb.Append(']');
        break;
      case JsonValue value when value.GetValueKind() == JsonValueKind.String:
        WriteJsString(value.GetValue<string>(), sb);
        break;
      case JsonValue value when value.GetValueKind() == JsonValueKind.Number:
        // The value is tried as a double first, so an integer still writes in ECMAScript number
        // form. A value readable as none of the three becomes NaN and is refused below.
        var number = value.TryGetValue<double>(out var asDouble) ?
          asDouble :
          value.TryGetValue<int>(out var asInt) ?
            asInt :
            value.TryGetValue<long>(out var asLong) ?
              asLong :
              double.NaN;
        if (!double.IsFinite(number))
        {
          throw new SetupTimelineFormatException(
          [
            new SetupTimelineIssue(value.GetPath(), "write",
              $"{value.ToJsonString()} is not a finite number"),
          ]);
        }

        WriteJsNumber(number, sb);
        break;
      default:
        sb.Append(node.ToJsonString());
        break;
    }
  }

  /// <summary>
  /// Number.prototype.toString rendering: ECMAScript's integral and
  /// fractional layouts on decimal exponents, around the shortest
  /// round-tripping digits.
  /// </summary>
  private static void WriteJsNumber(double d, StringBuilder sb)
  {
    // This test also catches -0, which writes as "0" with no sign, just as
    // Number.prototype.toString writes it.
    if (d == 0)
    {
      sb.Append('0');
      return;
    }

    if (d < 0)
    {
      sb.Append('-');
      d = -d;
    }

    // The shortest round-trip digits.
    var digits = RoundTripDigits(d);

    // Unpack as s × 10ⁿ, leading zeros dropped on the way.
    var exponentMark = digits.IndexOf('E');
    var tail = exponentMark < 0 ? 0 : int.Parse(digits.AsSpan(exponentMark + 1), CultureInfo.InvariantCulture);
    var mantissa = exponentMark < 0 ? digits : digits[..exponentMark];
    var point = mantissa.IndexOf('.');
    var value = point < 0 ? mantissa : mantissa.Remove(point, 1);
    // Worked example: 0.000123 formats as "0.000123", so the point sits at 1 and the exponent
    // starts at 1. The four leading zeros are then stripped, which leaves digits "123" and an
    // exponent of -3.
    var exponent = (point < 0 ? mantissa.Length : point) + tail;
    var leading = 0;
    while (leading < value.Length - 1 && value[leading] == '0')
    {
      leading++;
    }

    value = value[leading..].TrimEnd('0');
    exponent -= leading;

    var length = value.Length;
    // The thresholds 21 and -6 are the ECMAScript limits. For example, 1e21 has digits "1" and an
    // exponent of 22, so it falls through to the exponential form "1e+21".
    if (length <= exponent && exponent <= 21)
    {
      // Integral: "s00…0".
      sb.Append(value).Append('0', exponent - length);
    }
    else if (0 < exponent && exponent <= 21)
    {
      // Fraction: "s[0..e].s[e..]".
      sb.Append(value, 0, exponent).Append('.').Append(value, exponent, length - exponent);
    }
    else if (-6 < exponent && exponent <= 0)
    {
      // Small: "0.", then as many zeros as the exponent asks.
      sb.Append("0.").Append('0', -exponent).Append(value);
    }
    else
    {
      // Exponential: "s[0]" "." "s[1..]" "e" sign decimal.
      sb.Append(value[0]);
      if (length > 1)
      {
        sb.Append('.').Append(value, 1, length - 1);
      }

      // The exponent here counts the digits before the point, so the printed power is one less and
      // always carries an explicit sign.
      sb.Append('e').Append(exponent - 1 >= 0 ? '+' : '-').Append(Math.Abs(exponent - 1));
    }
  }

  /// <summary>The shortest round-tripping digits — the "R" format, checked
  /// to read back as the same value, falling back to the always-exact 17
  /// significant digits.</summary>
  private static string RoundTripDigits(double d)
  {
    var grisu = d.ToString("R", CultureInfo.InvariantCulture);
    // "R" is kept only when it parses back to exactly d. Otherwise "G17" is used, because
    // seventeen significant digits always read back as the same double.
    return double.Parse(grisu, CultureInfo.InvariantCulture) == d ?
      grisu :
      d.ToString("G17", CultureInfo.InvariantCulture);
  }

  /// <remarks>JSON.stringify's escaping: two-char escapes for the short
  /// escapes and <c>"</c> <c>\</c>; <c>\u00xx</c> (lower hex) for the other
  /// C0 controls; everything else verbatim.</remarks>
  private static void WriteJsString(string s, StringBuilder sb)
  {
    sb.Append('"');
    foreach (var c in s)
    {
      switch (c)
      {
        case '"': sb.Append("\\\""); break;
        case '\\': sb.Append("\\\\"); break;
        case '\b': sb.Append("\\b"); break;
        case '\f': sb.Append("\\f"); break;
        case '\n': sb.Append("\\n"); break;
        case '\r': sb.Append("\\r"); break;
        case '\t': sb.Append("\\t"); break;
        default:
          // All other C0 controls use lower-case four-digit hex. Characters from 0x20 up,
          // including non-ASCII ones, are copied verbatim.
          if (c < 0x20)
          {
            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
          }
          else
          {
            sb.Append(c);
          }

          break;
      }
    }

    sb.Append('"');
  }

  /// <summary>
  /// The first unpaired UTF-16 surrogate in a model string, as a path —
  /// the standard serializer refuses to write one. Walks only the model's
  /// own members, read-only.
  /// </summary>
  private static string? UnpairedSurrogateAt(object? value, string path)
  {
    switch (value)
    {
      case null:
        return null;
      case string s:
        return HasUnpairedSurrogate(s) ? path : null;
      case IList list:
        for (var index = 0; index < list.Count; index++)
        {
          var inner = UnpairedSurrogateAt(list[index], $"{path}[{index}]");
          if (inner is not null)
          {
            return inner;
          }
        }

        return null;
    }

    var type = value.GetType();
    if (type.Assembly != typeof(SetupTimeline).Assembly)
    {
      return null;
    }

    // Only members the write options would serialize are walked, using their own getters, so the
    // result matches what would be written.
    foreach (var property in WriteOptions.GetTypeInfo(type).Properties)
    {
      var get = property.Get;
      if (get is not null)
      {
        var inner = UnpairedSurrogateAt(get(value), path + "." + property.Name);
        if (inner is not null)
        {
          return inner;
        }
      }
    }

    return null;
  }

  internal static bool HasUnpairedSurrogate(string s)
  {
    for (var index = 0; index < s.Length; index++)
    {
      // A high surrogate counts as paired only when a low surrogate follows it directly. Any other
      // surrogate, including a lone low one, makes this return true.
      if (char.IsHighSurrogate(s[index]) &&
          index + 1 < s.Length &&
          char.IsLowSurrogate(s[index + 1]))
      {
        index++;
      }
      else if (char.IsSurrogate(s[index]))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Only the failure types that serializers and parsers throw are caught here. Any other exception
  /// propagates.
  /// </summary>
  private static bool IsSerializerFailure(Exception ex) => ex is System
    .Text.Json.JsonException or InvalidOperationException or ArgumentException or
    NotSupportedException or FormatException;

  // MARK: - The round

  /// <summary>One object's round. <paramref name="prefix"/> is the issue
  /// path of the node; nested issues get their own. Removal is recorded by
  /// <b>original</b> path, so one removal that shifts a sibling later in the
  /// array still surfaces every defect under it — the shifted index is
  /// mapped back.</summary>
  private static T? Collect<T>(JsonObject node, string prefix, IssueList issues)
    where T : class
  {
    var removed = new HashSet<string>(StringComparer.Ordinal);
    var shifts = new IndexMap();
    // Each pass removes one faulting member and tries again. The attempt cap and the issue ceiling
    // both guarantee that the loop ends.
    for (var attempt = 0; !issues.Full; attempt++)
    {
      if (attempt == MaxAttemptsPerObject)
      {
        issues.Add(new SetupTimelineIssue(prefix, "limit",
          $"more than {MaxAttemptsPerObject} issues in this object; " +
          "its audit stopped"));
        return null;
      }

      try
      {
        var value = JsonSerializer.Deserialize<T>(node, AuditOptions);
        // Check runs only once deserialization succeeds. It adds the faults the model lets
        // through: missing required members, disallowed nulls, and numbers that are not finite or
        // that underflow.
        Check(node, typeof(T), prefix, null, issues,
          removed, shifts);
        return value;
      }
      catch (JsonException ex)
      {
        var segments = ParsePath(ex.Path ?? "$");
        var issue = segments is null ?
          Join(prefix, ex.Path ?? "$") :
          shifts.Original(prefix, segments, segments.Count);

        // A JSON null at the fault's place is reported as a null fault,
        // whatever the serializer's wording.
        var kind = IsJsonNullAt(node, segments) ?
          "null" :
          KindOf(ex.Message);
        issues.Add(new SetupTimelineIssue(issue, kind, FirstLine(ex.Message)));
        // Recording the removed path keeps Check from reporting that same member a second time as
        // "missing".
        removed.Add(issue);

        // A path that cannot be parsed, or a fault that nothing can be removed for, ends this
        // object's round instead of looping on the same fault.
        if (segments is null || !TryRemove(node, segments, ex.Message, prefix, shifts))
        {
          return null;
        }
      }
      catch (Exception ex) when (IsSerializerFailure(ex))
      {
        issues.Add(new SetupTimelineIssue(prefix, "parse", FirstLine(ex.Message)));
        return null;
      }
    }

    return null;
  }

  /// <summary><c>true</c> when the fault's location holds JSON <c>null</c>.
  /// An absent property and an out-of-range index are both
  /// <c>false</c>.</summary>
  private static bool IsJsonNullAt(JsonObject root, List<object>? segments)
  {
    if (segments is null || segments.Count == 0)
    {
      return false;
    }

    // Only the final segment is tested. Navigate returns null for any step that is missing, so the
    // check is false there.
    var parent = Navigate(root, segments.GetRange(0, segments.Count - 1));
    return segments[^1] switch
    {
      int i => parent is JsonArray array && i < array.Count && array[i] is null,
      string s => parent is JsonObject obj && obj.TryGetPropertyValue(s, out var value) &&
        value is null,
      _ => false,
    };
  }

  // The runtime's English wording for an unmapped member.
  private static readonly Regex UnmappedMemberEnglish = new(
    "'(.*)' " + Regex.Escape(UnmappedMemberText),
    RegexOptions.Singleline | RegexOptions.CultureInvariant);

  /// <summary>The member name a finding is about, or <c>null</c> when the
  /// finding is not about an object member with no match in the
  /// model.</summary>
  internal static string? UnmappedMemberName(string message)
  {
    // This is the resource-key form of the message, "UnmappedJsonProperty, name, type". The name
    // ends at the last separator, so a name that contains ", " still comes out whole.
    if (message.StartsWith(UnmappedMemberKey, StringComparison.Ordinal))
    {
      var rest = message[UnmappedMemberKey.Length..];
      var end = rest.LastIndexOf(", ", StringComparison.Ordinal);
      return end < 0 ? null : rest[..end];
    }

    // The pattern is greedy and single-line, so it takes everything up to the last quote before
    // the fixed wording.
    var match = UnmappedMemberEnglish.Match(message);
    return match.Success ? match.Groups[1].Value : null;
  }

  /// <summary>The issue kind for a serializer message, as a pure function
  /// of the text.</summary>
  internal static string KindOf(string message)
  {
    if (UnmappedMemberName(message) is not null)
    {
      return "unknown-member";
    }

    // An explicit JSON null where none is allowed travels as 'null', every
    // other mismatch as 'wrong-type'.
    return message.Contains("null value", StringComparison.Ordinal) ||
        message.Contains("DisallowNull", StringComparison.Ordinal) ?
      "null" :
      "wrong-type";
  }

  /// <summary>The serializer's message up to its <c> Path:</c>
  /// clause.</summary>
  private static string FirstLine(string message)
  {
    // The cut must be greater than zero, so a message that begins with " Path:" is kept whole.
    var cut = message.IndexOf(" Path:", StringComparison.Ordinal);
    return cut > 0 ? message[..cut] : message;
  }

  // A JSON path the deserializer reports ("$.note"), joined onto the prefix;
  // "$" alone is the prefix itself.
  private static string Join(string prefix, string relPath) =>
    relPath == "$" ? prefix : prefix + relPath[1..];

  // MARK: - Checks the model allows past

  private static void Check(
    JsonNode? node,
    Type type,
    string path,
    PropertyInfo? owner,
    IssueList issues,
    HashSet<string> removed,
    IndexMap shifts)
  {
    type = Nullable.GetUnderlyingType(type) ?? type;
    if (node is null || type == typeof(JsonElement) || issues.Full)
    {
      return;
    }

    if (type == typeof(double))
    {
      if (node is JsonValue literal && literal.GetValueKind() == JsonValueKind.Number)
      {
        var text = literal.ToJsonString();
        if (!literal.TryGetValue<double>(out var value) || !double.IsFinite(value))
        {
          issues.Add(new SetupTimelineIssue(path, "out-of-range",
            $"{text} is not a finite number"));
        }
        else if (value == 0 && text.Split('e', 'E')[0].Any(static c => c is >= '1' and <= '9'))
        {
          // A literal with nonzero digits that underflows to 0 would not
          // write back as itself.
          issues.Add(new SetupTimelineIssue(path, "out-of-range",
            $"{text} underflows to 0"));
        }
      }

      return;
    }

    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
    {
      if (node is not JsonArray array)
      {
        return;
      }

      var element = type.GetGenericArguments()[0];
      // A null list element is a fault unless the element may be null:
      // value-type elements are checked by the model itself; reference
      // elements follow the owning property's annotation.
      var nullable = element.IsValueType || owner is null ||
        ElementNullable(owner);
      for (var index = 0; index < array.Count; index++)
      {
        var child = $"{path}[{shifts.Map(path, index)}]";
        if (array[index] is null)
        {
          if (!nullable)
          {
            issues.Add(new SetupTimelineIssue(child, "null", "a list element is null"));
          }

          continue;
        }

        Check(array[index], element, child, null, issues, removed, shifts);
      }

      return;
    }

    if (type.Assembly != typeof(SetupTimeline).Assembly || node is not JsonObject obj)
    {
      return;
    }

    var info = StrictOptions.GetTypeInfo(type);

    // A polymorphic member is audited as the type its $type names.
    if (info.PolymorphismOptions is not null &&
        obj["$type"] is JsonValue discNode &&
        discNode.TryGetValue<string>(out var disc))
    {
      var derived = info.PolymorphismOptions.DerivedTypes
        .FirstOrDefault(d => d.TypeDiscriminator as string == disc).DerivedType;
      if (derived is not null)
      {
        Check(node, derived, path, owner, issues, removed, shifts);
        return;
      }
    }

    foreach (var property in info.Properties)
    {
      var propertyPath = path + "." + property.Name;
      if (!obj.TryGetPropertyValue(property.Name, out var value))
      {
        // A required member that this round itself removed was already reported under its own
        // fault.
        if (property.IsRequired && !removed.Contains(propertyPath))
        {
          issues.Add(new SetupTimelineIssue(path, "missing",
            $"required member '{property.Name}' is absent"));
        }

        continue;
      }

      if (value is null)
      {
        // Present but null: a required member, or an optional one that
        // may not be. `board` beside its `boardUid` may be null.
        if (property.IsRequired
            ? property.PropertyType == typeof(JsonElement)
            : !IsDeliberateOptionalNull(info.Type, property.Name, obj))
        {
          issues.Add(new SetupTimelineIssue(propertyPath, "null",
            property.IsRequired ?
              "null where none is allowed" :
              "explicit null on an optional member (the felt writes it only when set)"));
        }

        continue;
      }

      Check(
        value,
        property.PropertyType,
        propertyPath,
        property.AttributeProvider as PropertyInfo,
        issues,
        removed,
        shifts);
    }
  }

  // A render may carry a board reference alone ("board":null,
  // "boardUid":"…").
  private static bool IsDeliberateOptionalNull(Type owner, string member, JsonObject obj)
  {
    return owner == typeof(GridRender) &&
      member == "board" &&
      obj.ContainsKey("boardUid");
  }

  // Element nullability reads off the list property's annotation.
  private static bool ElementNullable(PropertyInfo list) =>
    ElementNullability.GetOrAdd(
      list,
      static p => new NullabilityInfoContext().Create(p)
        .GenericTypeArguments[0].ReadState != NullabilityState.NotNull);

  private static readonly ConcurrentDictionary<PropertyInfo, bool> ElementNullability = new();

  // MARK: - Removal

  // Removes the unmapped member by its exact name, or the faulting member
  // or element by its path.
  private static bool TryRemove(
    JsonObject root,
    List<object> segments,
    string message,
    string prefix,
    IndexMap shifts)
  {
    if (UnmappedMemberName(message) is { } unmapped)
    {
      // When the named member is not found at that location, this falls through to removal by
      // path.
      if (Navigate(root, segments) is JsonObject obj && obj.ContainsKey(unmapped))
      {
        return obj.Remove(unmapped);
      }
    }

    if (segments.Count == 0)
    {
      return false;
    }

    var parent = Navigate(root, segments.GetRange(0, segments.Count - 1));
    switch (segments[^1])
    {
      case string member when parent is JsonObject obj:
        return obj.Remove(member);
      case int index when parent is JsonArray array && index < array.Count:
        // The reported index is current; the defect's own path — from the
        // original node — may differ once an earlier removal shifted this
        // element.
        shifts.Removed(shifts.Original(prefix, segments, segments.Count - 1),
          index, array.Count);
        array.RemoveAt(index);
        return true;
    }

    return false;
  }

  /// <summary>Descends a node by member names and array indices;
  /// <c>null</c> where a step is missing.</summary>
  private static JsonNode? Navigate(JsonNode? node, List<object> segments)
  {
    foreach (var segment in segments)
    {
      node = segment switch
      {
        string name when node is JsonObject obj => obj[name],
        int index when node is JsonArray array && index < array.Count => array[index],
        _ => null,
      };
      if (node is null)
      {
        return null;
      }
    }

    return node;
  }

  /// <summary>An exception Path ("$.Steps[2].note") back into segments.
  /// Returns <c>null</c> for paths it cannot read: the caller then
  /// concludes nothing.</summary>
  private static List<object>? ParsePath(string path)
  {
    if (!path.StartsWith('$'))
    {
      return null;
    }

    var segments = new List<object>();
    var i = 1;
    while (i < path.Length)
    {
      // A member name runs until the next '.' or '['. A bracketed quoted name may contain either
      // character.
      if (path[i] == '.')
      {
        i++;
        var start = i;
        while (i < path.Length && path[i] != '.' && path[i] != '[')
        {
          i++;
        }

        segments.Add(path[start..i]);
      }
      else if (path[i] == '[' && i + 1 < path.Length && path[i + 1] == '\'')
      {
        var end = path.IndexOf("']", i + 2, StringComparison.Ordinal);
        if (end < 0)
        {
          return null;
        }

        segments.Add(path[(i + 2)..end]);
        i = end + 2;
      }
      else if (path[i] == '[')
      {
        var end = path.IndexOf(']', i);
        // Any segment that is not numeric and not quoted makes the whole path unreadable, and null
        // is returned.
        if (end < 0 || !int.TryParse(path.AsSpan(i + 1, end - i - 1), out var index))
        {
          return null;
        }

        segments.Add(index);
        i = end + 1;
      }
      else
      {
        return null;
      }
    }

    return segments;
  }

  /// <summary>Write options: the strict options with null members omitted,
  /// the write rules applied, and doubles written as their shortest
  /// round-tripping digits.</summary>
  private static readonly JsonSerializerOptions WriteOptions = new(StrictOptions)
  {
    // Null members are omitted.
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,

    TypeInfoResolver = new DefaultJsonTypeInfoResolver
    {
      Modifiers = { WriteRules },
    },

    Converters = { new RoundTripDoubleConverter() },
  };

  /// <summary>Reads a double as usual; writes it as its shortest
  /// round-tripping digits and refuses a non-finite value.</summary>
  private sealed class RoundTripDoubleConverter : System.Text.Json.Serialization.JsonConverter<double>
  {
    public override double Read(
      ref Utf8JsonReader reader,
      Type typeToConvert,
      JsonSerializerOptions options) => reader.GetDouble();

    public override void Write(
      Utf8JsonWriter writer,
      double value,
      JsonSerializerOptions options)
    {
      if (!double.IsFinite(value))
      {
        throw new ArgumentException(
          string.Create(CultureInfo.InvariantCulture, $"{value} is not a finite number"));
      }

      // Input validation stays on, so the raw digits are checked as JSON before they are written.
      writer.WriteRawValue(RoundTripDigits(value), skipInputValidation: false);
    }
  }

  /// <summary>Audit options: the strict options with required members
  /// cleared — the audit checks those itself.</summary>
  private static readonly JsonSerializerOptions AuditOptions = new(StrictOptions)
  {
    TypeInfoResolver = new DefaultJsonTypeInfoResolver
    {
      Modifiers = { RequiredCheckedByAudit },
    },
  };

  private static void RequiredCheckedByAudit(JsonTypeInfo info)
  {
    if (info.Kind != JsonTypeInfoKind.Object ||
        info.Type.Assembly != typeof(SetupTimeline).Assembly)
    {
      return;
    }

    foreach (var property in info.Properties)
    {
      // Required members are cleared so that a missing member does not stop deserialization. Check
      // reports it afterwards, along with the other faults.
      property.IsRequired = false;
    }
  }

  /// <remarks>Maps a current array index back to its original index, per
  /// array path, as elements are removed.</remarks>
  private sealed class IndexMap
  {
    private readonly Dictionary<string, List<int>> _live =
      new(StringComparer.Ordinal);

    // The original path of the first `count` segments: an object member as
    // .Name (or ['Name'] when it holds a path character), an array element
    // as [i] with i mapped back to its original index.
    public string Original(string prefix, List<object> segments, int count)
    {
      var text = new StringBuilder(prefix);
      for (var i = 0; i < count; i++)
      {
        switch (segments[i])
        {
          case string name:
            // Names that hold a path character are bracketed so that the issue path stays readable
            // by ParsePath.
            text.Append(
              name.IndexOfAny(['.', '[', ']', '\'', ' ']) >= 0 ?
                $"['{name}']" :
                $".{name}");
            break;
          case int index:
            var original = Map(text.ToString(), index);
            text.Append('[').Append(original).Append(']');
            break;
        }
      }

      return text.ToString();
    }

    public int Map(string listPath, int current)
    {
      // An array path with no removals yet, or an index past the tracked length, maps to itself.
      return _live.TryGetValue(listPath, out var live) && current < live.Count ?
        live[current] :
        current;
    }

    public void Removed(string listPath, int current, int length)
    {
      if (!_live.TryGetValue(listPath, out var live))
      {
        // The identity map is created on the first removal, sized to the array length at that
        // moment.
        _live[listPath] = live = Enumerable.Range(0, length).ToList();
      }

      // Worked example: in an array of 5 elements, removing current index 1 leaves live as
      // [0,2,3,4], so current index 1 now maps back to original index 2.
      live.RemoveAt(current);
    }
  }

  // The issue ceiling ends the run with one clear sentinel issue, then
  // nothing more.
  private sealed class IssueList(int max)
  {
    public List<SetupTimelineIssue> Items { get; } = [];

    public bool Full { get; private set; }

    public void Add(SetupTimelineIssue issue)
    {
      if (Full)
      {
        return;
      }

      if (Items.Count >= max)
      {
        Items.Add(new SetupTimelineIssue("$", "limit",
          $"audit stopped after {max} issues"));
        // The sentinel is added once as an extra item, so Items can hold max + 1 entries. After
        // that, every Add is ignored.
        Full = true;
        return;
      }

      Items.Add(issue);
    }
  }
}
