/*
 * Reads a file of at most maxBytes and deserializes it as JSON into T. It throws
 * InvalidDataException when the file is over the limit or the JSON is the literal null.
 */
using System.Text.Json;

namespace SelroTro.Setup;

/// <summary>Reads the JSON files the running app hands the in-app update.</summary>
internal static class InAppUpdateWire
{
    internal static T ReadPrivateJson<T>(string path, int maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // One extra byte shows whether the file is oversized. With maxBytes 4096, reading 4097
        // bytes means the file is too large.
        var buffer = new byte[maxBytes + 1];
        var length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (length > maxBytes)
        {
            throw new InvalidDataException();
        }

        return JsonSerializer.Deserialize<T>(buffer.AsSpan(0, length)) ?? throw new InvalidDataException();
    }
}
