/*
 * Checks how a wallpaper manifest's config list becomes a typed schema, how defaults and saved
 * JSON values become typed ConfigValues, and when a parameter is shown. Every test parses the same
 * manifest again through Schema(). The saved-value tests feed ConfigStore.Merge with JSON elements
 * built by Saved, and Merge returns its keys in the schema's order.
 */
using System.Text;
using System.Text.Json;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Tests;

/// <summary>Config values: the manifest's schema, defaults, the merge of saved values, typed values and show-if.</summary>
public class ConfigTests
{
    /// <summary>
    /// There are seven entries, but only five reach the schema. The vec3 entry and the choice with
    /// an empty options list are left out, as the key list in the first test shows. The mode
    /// default names an option that is not listed.
    /// </summary>
    const string ManifestText = """
        {
          "schemaVersion": 1, "id": "com.example.rain", "version": "1.0.0", "title": "Rain",
          "type": "web", "entry": "content/index.html",
          "capabilities": { "pointer": "follow" },
          "config": [
            { "key": "speed", "label": "Speed", "type": "float", "min": 0.5, "max": 4, "default": 1.5, "group": "Motion" },
            { "key": "drops", "type": "int", "min": 10, "max": 500, "default": 100 },
            { "key": "follow", "type": "bool", "default": true },
            { "key": "tint", "type": "color", "default": "#3366FF", "showIf": { "follow": "true", "mode": "night" } },
            { "key": "mode", "type": "enum", "options": ["day", "night"], "default": "dusk" },
            { "key": "glow", "type": "vec3" },
            { "key": "empty", "type": "choice", "options": [] }
          ]
        }
        """;

    static IReadOnlyList<ConfigParameter> Schema() => Manifest.Parse(Encoding.UTF8.GetBytes(ManifestText)).ConfigSchema();

    /// <summary>
    /// Builds the raw saved-value map that ConfigStore.Merge takes, from a JSON object literal.
    /// </summary>
    static Dictionary<string, JsonElement> Saved(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    [Fact]
    public void ManifestConfigGivesSchemaAndDefaults()
    {
        var schema = Schema();

        Assert.Equal(["speed", "drops", "follow", "tint", "mode"], schema.Select(p => p.Key));
        Assert.Equal(new ConfigKind.Float(0.5, 4, 1.5), schema[0].Kind);
        Assert.Equal(("Speed", "Motion", (double?)null), (schema[0].Label, schema[0].Group, schema[0].Step));
        // With no label the key is used as the label, and an int parameter gets a step of 1, while
        // the float above has none.
        Assert.Equal(("drops", (double?)1), (schema[1].Label, schema[1].Step));
        var mode = Assert.IsType<ConfigKind.Choice>(schema[4].Kind);
        Assert.Equal(["day", "night"], mode.Options);

        var defaults = ConfigValue.Defaults(schema);
        Assert.Equal(new ConfigValue.Float(1.5), defaults["speed"]);
        // Int parameters have no value type of their own, so 100 comes back as a Float value.
        Assert.Equal(new ConfigValue.Float(100), defaults["drops"]);
        Assert.Equal(new ConfigValue.Bool(true), defaults["follow"]);
        Assert.Equal(new ConfigValue.Color("#3366FF"), defaults["tint"]);
        // The default "dusk" is not among the options, so the value falls back to "day", the first
        // listed option.
        Assert.Equal(new ConfigValue.Choice("day"), defaults["mode"]);
    }

    [Fact]
    public void MergeKeepsValidSavedValuesAndFallsBackPerKey()
    {
        var schema = Schema();
        // One bad entry does not discard the others. Each key is judged alone, so follow and mode
        // survive beside the rejected drops and tint.
        var merged = ConfigStore.Merge(schema, Saved("""
            { "speed": 9, "drops": "many", "follow": false, "tint": "red", "mode": "night", "gone": 1 }
            """));

        Assert.Equal(new ConfigValue.Float(4), merged["speed"]);       // clamped into range
        Assert.Equal(new ConfigValue.Float(100), merged["drops"]);     // wrong kind → default
        Assert.Equal(new ConfigValue.Bool(false), merged["follow"]);
        Assert.Equal(new ConfigValue.Color("#3366FF"), merged["tint"]); // not a colour → default
        Assert.Equal(new ConfigValue.Choice("night"), merged["mode"]);
        Assert.Equal(schema.Select(p => p.Key), merged.Keys);           // unknown key dropped

        // No saved values at all gives exactly the defaults, in the same dictionary shape as a
        // merge.
        Assert.Equal(ConfigValue.Defaults(schema).ToDictionary(), ConfigStore.Merge(schema, null));
        // A saved choice outside the options is refused like any other bad value, so "dusk" yields
        // the default "day".
        Assert.Equal(new ConfigValue.Choice("day"), ConfigStore.Merge(schema, Saved("""{ "mode": "dusk" }"""))["mode"]);
        // Min and max written the other way round still clamp.
        Assert.Equal(new ConfigValue.Float(1), ConfigStore.Typed(new ConfigKind.Float(2, 1, 1), JsonSerializer.SerializeToElement(-3)));
    }

    [Fact]
    public void SetValueStoresRawAndMergesBack()
    {
        // AppController.SetConfig: stored[key] = Raw(value), then Merge(schema, stored).
        var schema = Schema();
        var stored = new Dictionary<string, JsonElement>();
        ConfigValue[] set = [new ConfigValue.Float(2.25), new ConfigValue.Bool(false), new ConfigValue.Color("#00ff00"), new ConfigValue.Choice("night")];
        string[] keys = ["speed", "follow", "tint", "mode"];
        // Serialising Raw's output and reading it back as a JsonElement mimics a save and reload.
        // This shows that Merge turns these four kinds back into the values that were set.
        for (var i = 0; i < keys.Length; i++)
            stored[keys[i]] = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(ConfigStore.Raw(set[i])));

        var merged = ConfigStore.Merge(schema, stored);

        Assert.Equal(set, keys.Select(k => merged[k]));
    }

    [Fact]
    public void ShowIfNeedsEveryRuleToMatch()
    {
        // Index 3 is tint, whose showIf asks for follow "true" and mode "night". Rule values are
        // strings, matched against each current value's text form.
        var tint = Schema()[3];
        var values = new Dictionary<string, ConfigValue>
        {
            ["follow"] = new ConfigValue.Bool(true), ["mode"] = new ConfigValue.Choice("night"),
        };
        Assert.True(ConfigStore.Visible(tint, values));
        Assert.False(ConfigStore.Visible(tint, new Dictionary<string, ConfigValue>(values) { ["mode"] = new ConfigValue.Choice("day") }));
        // A rule whose key has no current value fails the check; it is not skipped.
        Assert.False(ConfigStore.Visible(tint, new Dictionary<string, ConfigValue> { ["follow"] = new ConfigValue.Bool(true) }));

        // Numbers compare by their plain form: 2.0 matches "2".
        var p = new ConfigParameter("x", "x", new ConfigKind.Bool(false)) { ShowIf = new Dictionary<string, string> { ["n"] = "2", ["r"] = "0.5" } };
        Assert.True(ConfigStore.Visible(p, new Dictionary<string, ConfigValue> { ["n"] = new ConfigValue.Float(2.0), ["r"] = new ConfigValue.Float(0.5) }));
    }

    [Fact]
    public void PointerKeyOnlyForAWebBundleNamingABoolConfig()
    {
        var web = Manifest.Parse(Encoding.UTF8.GetBytes(ManifestText));
        // Pointer "follow" names a bool parameter of a web bundle, so it is reported as
        // PointerKey.
        Assert.Equal("follow", web.PointerKey);
        // Naming a float parameter gives no key, and so does switching the type to Hlsl with the
        // same capability. The with copies leave the rest of the parsed manifest as it was.
        Assert.Null((web with { Capabilities = new Capabilities { Pointer = "speed" } }).PointerKey);
        Assert.Null((web with { Type = WallpaperType.Hlsl }).PointerKey);
    }
}
