using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevio.Core.Package;

/// <summary>
/// The manifest's and catalog's lowercase type strings: video, metal, web, hlsl, image. Anything
/// else is a <see cref="JsonException"/>, which the manifest reports as a bad format.
/// </summary>
public sealed class WallpaperTypeConverter : JsonConverter<WallpaperType>
{
    public override WallpaperType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "video" => WallpaperType.Video,
                "metal" => WallpaperType.Metal,
                "web" => WallpaperType.Web,
                "hlsl" => WallpaperType.Hlsl,
                "image" => WallpaperType.Image,
                var s => throw new JsonException($"unknown wallpaper type '{s}'"),
            }
            : throw new JsonException("wallpaper type is not a string");

    public override void Write(Utf8JsonWriter writer, WallpaperType value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}
