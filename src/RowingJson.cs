/*
 * Deserializes an embedded JSON stream into T with Newtonsoft, throwing InvalidDataException on a
 * null stream or a null result.
 */
using System.IO;
using Newtonsoft.Json;

namespace BetterRowing
{
  internal static class RowingJson
  {
    internal static T Read<T>(Stream stream)
    {
      if (stream == null) throw new InvalidDataException("Embedded rowing asset is missing.");
      using (StreamReader reader = new StreamReader(stream))
      using (JsonTextReader json = new JsonTextReader(reader))
      {
        // Type names in the JSON are ignored, and nesting past 64 levels fails.
        T value = new JsonSerializer { TypeNameHandling = TypeNameHandling.None, MaxDepth = 64 }.Deserialize<T>(json);
        if (value == null) throw new InvalidDataException("Embedded rowing asset is empty.");
        return value;
      }
    }
  }
}
