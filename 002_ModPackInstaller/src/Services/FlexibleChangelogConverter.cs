/*
 * Turns a JSON changelog value into a list of non-blank lines and writes the list back as a plain
 * JSON array. On read it accepts either a single string, which is split on line breaks, or an
 * array of strings. Any other token is skipped, so deserialization carries on with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModPackInstaller.Services;

public sealed class FlexibleChangelogConverter : JsonConverter<List<string>>
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var items = new List<string>();
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            // Line breaks are tried as "\r\n" first, then "\n". Blank lines are dropped, but kept
            // lines are not trimmed, unlike array items; for example "a\r\n\r\n b" gives "a" and "
            // b".
            if (!string.IsNullOrWhiteSpace(text)) foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) if (!string.IsNullOrWhiteSpace(line)) items.Add(line);
            return items;
        }
        if (reader.TokenType != JsonTokenType.StartArray) { reader.Skip(); return items; }
        // The loop stops at the matching EndArray, so the reader is left on that token, as the
        // serializer expects.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // Nested arrays or objects are skipped whole, so their inner strings are not
            // collected.
            if (reader.TokenType == JsonTokenType.String) { var value = reader.GetString()?.Trim(); if (!string.IsNullOrWhiteSpace(value)) items.Add(value); } else reader.Skip();
        }
        return items;
    }
    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // A null list is written as an empty array.
        if (value is not null) foreach (var item in value) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}
