/*
 * Serializes a value to JSON with default options, replacing any file already at the path.
 */
using System.Text.Json;

namespace Vitale.Core;

internal static class RecordingFiles
{
    public static void WriteJson<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
}
