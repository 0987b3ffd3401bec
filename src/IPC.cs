using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace ObreTec;

// Events to the frontend: one JSON object per line on stdout.
internal static class IPC
{
    private static readonly object _out = new();

    /// <summary>
    /// Pool threads send at once, so each line is written whole under the lock.
    /// </summary>
    public static void Send<T>(T message, JsonTypeInfo<T> typeInfo)
    {
        string line = JsonSerializer.Serialize(message, typeInfo);
        lock (_out)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
