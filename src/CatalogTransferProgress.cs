/// <summary>
/// Immutable snapshot of a catalog transfer: a phase label, the bytes received so far and the
/// expected total.
/// </summary>
internal sealed class CatalogTransferProgress
{
    internal readonly string Phase;
    internal readonly long BytesReceived;
    internal readonly long TotalBytes;

    internal CatalogTransferProgress(string phase, long bytesReceived, long totalBytes)
    {
        Phase = phase;
        BytesReceived = bytesReceived;
        TotalBytes = totalBytes;
    }
}
