using System.Collections.Generic;
using Cyvevio.Core.Config;

namespace Cyvevio.App.UI;

// Plain data for the UI: screens, and config parameters + their stored values.
internal sealed record UiScreen(string Device, string Name, string Shows, string? Showing = null);

internal sealed record UiConfig(string Id, string Title,
    IReadOnlyList<ConfigParameter> Schema, IReadOnlyDictionary<string, ConfigValue> Values,
    string? Author = null, string? Version = null);
