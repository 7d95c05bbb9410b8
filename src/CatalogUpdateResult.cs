/// <summary>
/// Immutable outcome of a catalog update, holding a status string, a revision number and a message.
/// </summary>
internal sealed class CatalogUpdateResult
{
    internal readonly string Status;
    internal readonly string Message;
    internal readonly long Revision;

    internal CatalogUpdateResult(string status, long revision, string message)
    {
        Status = status;
        Revision = revision;
        Message = message;
    }
}
