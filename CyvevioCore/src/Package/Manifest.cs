using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvevio.Core.Config;

namespace Cyvevio.Core.Package;

/// <summary>
/// The validated <c>manifest.json</c> payload. "Validated" means
/// project-enforced beyond the schema, which can't express those rules.
/// </summary>
public sealed record Manifest
{
  /// <summary>Schema version (1). Anything else is <see cref="PackageErrorCode.UnsupportedSchema"/>.</summary>
  [JsonPropertyName("schemaVersion")] public required int SchemaVersion { get; init; }

  /// <summary>Stable bundle id.</summary>
  [JsonPropertyName("id")] public required string Id { get; init; }

  /// <summary>Semver string.</summary>
  [JsonPropertyName("version")] public required string Version { get; init; }

  /// <summary>Display name.</summary>
  [JsonPropertyName("title")] public required string Title { get; init; }

  /// <summary>Optional author provenance.</summary>
  [JsonPropertyName("author")] public ManifestAuthor? Author { get; init; }

  /// <summary>Bundle kind.</summary>
  [JsonPropertyName("type")] public required WallpaperType Type { get; init; }

  /// <summary>Entry page inside the bundle root.</summary>
  [JsonPropertyName("entry")] public required string Entry { get; init; }

  /// <summary>Minimum macOS version, dotted (optional).</summary>
  [JsonPropertyName("minMacOS")] public string? MinMacOS { get; init; }

  /// <summary>
  /// Payload SHA-256, <c>"sha256:&lt;64 lowercase hex&gt;"</c>; optional.
  /// </summary>
  [JsonPropertyName("checksum")] public string? Checksum { get; init; }

  /// <summary>
  /// Order-preserving config-parameter escape hatch.
  /// </summary>
  [JsonPropertyName("config")] public IReadOnlyList<ConfigEntry>? Config { get; init; }

  /// <summary>Runtime requirement flags (optional; absence = nothing granted).</summary>
  [JsonPropertyName("capabilities")] public Capabilities? Capabilities { get; init; }

  /// <summary>
  /// Strict JSON parse of a manifest payload: missing required fields and nulls in non-nullable
  /// fields are reported as a missing field, anything else as a bad format.
  /// </summary>
  /// <param name="json">The payload bytes.</param>
  /// <returns>The decoded (not yet validated) manifest.</returns>
  /// <exception cref="PackageException">Bad format or a missing required field.</exception>
  public static Manifest Parse(ReadOnlySpan<byte> json)
  {
    try
    {
      // Deserialize returns null for a payload that is the JSON literal null, which is reported as
      // a bad format rather than a missing field.
      return JsonSerializer.Deserialize<Manifest>(json, Options) ??
        throw PackageException.BadFormat("manifest is null");
    }
    catch (JsonException e)
    {
      var message = e.Message;
      // Missing and null required fields are told apart from other errors only by the wording of
      // the JsonException message, so a change in that wording makes them report as BadFormat
      // instead of FieldMissing.
      var isMissingField =
        message.Contains("missing required properties", StringComparison.Ordinal) ||
        message.Contains("doesn't allow", StringComparison.Ordinal) && message.Contains("null", StringComparison.Ordinal);
      // Errors without a JSON path, such as malformed input at the root, are reported with an
      // empty path.
      throw isMissingField ? PackageException.FieldMissing(e.Path ?? "") : PackageException.BadFormat(e.Path ?? "");
    }
  }

  /// <summary>
  /// Validates project-enforced rules the serialized format can't express.
  /// </summary>
  /// <exception cref="PackageException">An unsupported schema version or an empty required field.</exception>
  public void Validate()
  {
    // The schema version is checked first, so a manifest with an unknown version reports
    // UnsupportedSchema even if its other fields are empty.
    if (SchemaVersion != 1) throw PackageException.UnsupportedSchema(SchemaVersion);
    if (Id.Length == 0) throw PackageException.EmptyField("id");
    if (Title.Length == 0) throw PackageException.EmptyField("title");
    if (Entry.Length == 0) throw PackageException.EmptyField("entry");
  }

  /// <summary>
  /// Converts the wire-level <see cref="Config"/> escape hatch into authored
  /// <see cref="ConfigParameter"/>s, skipping malformed entries (unknown types, empty choices) —
  /// a bad manifest shouldn't fail the load.
  /// </summary>
  public IReadOnlyList<ConfigParameter> ConfigSchema()
  {
    // Defaults for missing fields: a "float" or "int" entry with no min, max or default becomes
    // the range 0 to 1 with value 0, and with only min 5 it becomes 5 to 1 with value 5. A
    // "choice" whose default is not among its options falls back to the first option.
    static ConfigParameter? ToParameter(ConfigEntry e)
    {
      // A missing label falls back to the key.
      var label = e.Label ?? e.Key;
      // The wire's `enum` is accepted as the legacy alias for `choice`, normalized into the one
      // canonical authored case.
      ConfigKind? kind = e.Type switch
      {
        "float" or "int" => new ConfigKind.Float(e.Min ?? 0, e.Max ?? 1, e.Default?.Double ?? e.Min ?? 0),
        "bool" => new ConfigKind.Bool(e.Default?.Bool ?? false),
        "color" => new ConfigKind.Color(e.Default?.String ?? "#FFFFFF"),
        "choice" or "enum" when e.Options is [_, ..] options =>
          new ConfigKind.Choice(options, e.Default?.String is { } d && options.Contains(d) ? d : options[0]),
        _ => null,
      };
      // An "int" entry without a step gets a step of 1, so it moves in whole numbers. A "float"
      // entry without a step keeps a null step.
      return kind == null ? null : new ConfigParameter(e.Key, label, kind)
      {
        Group = e.Group,
        Step = e.Step ?? (e.Type == "int" ? 1 : null),
        ShowIf = e.ShowIf,
        Note = e.Note,
      };
    }

    // Entries that map to null are dropped and the rest keep their manifest order. A null config
    // list yields an empty list.
    return (Config ?? []).Select(ToParameter).OfType<ConfigParameter>().ToList();
  }

  /// <summary>
  /// Advisory: which config key gates whether a web bundle receives absolute cursor coordinates
  /// (`Capabilities.Pointer`). Returns <c>null</c> unless the bundle is a web bundle, the capability
  /// is set AND that key actually refers to a bool config on this manifest, so a stale or mistyped
  /// reference simply binds nothing rather than failing the load.
  /// </summary>
  public string? PointerKey
  {
    get
    {
      // Non-web bundles never get a pointer key, even if the capability names one.
      if (Type != WallpaperType.Web) return null;

      string? key = Capabilities?.Pointer;
      if (key == null) return null;

      // Any over a null Config yields null, which "== true" turns into false. Only a "bool" entry
      // qualifies, and an "int" entry with the same key does not.
      var boundToBool = Config?.Any(c => c.Key == key && c.Type == "bool") == true;
      return boundToBool ? key : null;
    }
  }

  /// <summary>
  /// RespectNullableAnnotations turns a null in a non-nullable property into a JsonException, which
  /// is what the "doesn't allow ... null" branch in Parse catches.
  /// </summary>
  private static readonly JsonSerializerOptions Options = new()
  {
    PropertyNameCaseInsensitive = false,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    AllowTrailingCommas = false,
    NumberHandling = JsonNumberHandling.Strict,
  };
}

/// <summary>Author provenance (advisory only).</summary>
public sealed record ManifestAuthor
{
  /// <summary>Author id.</summary>
  [JsonPropertyName("id")] public string? Id { get; init; }

  /// <summary>Display handle.</summary>
  [JsonPropertyName("handle")] public string? Handle { get; init; }
}

/// <summary>Runtime requirement flags; absence means nothing granted.</summary>
public sealed record Capabilities
{
  /// <summary>
  /// Outbound network hosts this bundle needs.
  /// </summary>
  [JsonPropertyName("network")] public IReadOnlyList<string>? Network { get; init; }

  /// <summary>Declared: the bundle wants generic system-audio access.</summary>
  [JsonPropertyName("audio")] public bool? Audio { get; init; }

  /// <summary>
  /// Declared: the bundle drives its own now-playing UI.
  /// </summary>
  [JsonPropertyName("nowPlaying")] public bool? NowPlaying { get; init; }

  /// <summary>
  /// Declared: the bundle consumes the live audio spectrum.
  /// </summary>
  [JsonPropertyName("audioReactive")] public bool? AudioReactive { get; init; }

  /// <summary>
  /// Key of the bundle's own bool config parameter that gates local absolute cursor coordinates
  /// (advisory). Validated by <see cref="Manifest.PointerKey"/>
  /// to refer to a bool config key defined on this manifest.
  /// </summary>
  [JsonPropertyName("pointer")] public string? Pointer { get; init; }
}
