/*
 * Carries the integer Id to cancel and a flag telling whether cancellation happened.
 */
using System.Text.Json;

namespace EtsMcp.BridgeContract;

public sealed class CancelArgs
{
    public int Id { get; set; }
}

public sealed class CancelData
{
    public bool Cancelled { get; set; }
}
