/*
 * Reads and writes DateTimeOffset as a JSON number of seconds, which may be fractional, counted
 * from ReferenceDate. Read scales to 100-nanosecond ticks and rounds, so 1.5 becomes 15,000,000
 * ticks. Write converts to UTC, then divides the ticks back into seconds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevio.Core.Stills;

/// Dates stored as seconds since 2001-01-01 UTC.
public sealed class SwiftDateConverter : JsonConverter<DateTimeOffset>
{
    public static readonly DateTimeOffset ReferenceDate = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ReferenceDate.AddTicks((long)Math.Round(reader.GetDouble() * 1e7));

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteNumberValue((value.ToUniversalTime() - ReferenceDate).Ticks / 1e7);
}
