/*
 * Writes a message as one compact JSON line ending in a newline, then flushes, matching
 * BridgeLineReader; an object parameter serializes the runtime type.
 */
using System.Text;

namespace EtsMcp.BridgeContract;

public static class BridgeLineWriter
{
    public static async Task WriteMessageAsync(Stream stream, object message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(BridgeJson.Serialize(message) + "\n");
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
