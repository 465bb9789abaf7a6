namespace Jarvis.Launcher;

/// <summary>
/// One progress report of a transfer: bytes done, the total bytes and the rate in bytes per second.
/// </summary>
internal sealed class TransferProgress
{
    public long Bytes { get; set; }
    public long Total { get; set; }
    public double BytesPerSecond { get; set; }
}
