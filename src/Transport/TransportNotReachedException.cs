/*
 * Marks failures to open or reach a transport; derives from IOException.
 */
namespace BriteRio.Transport;

public sealed class TransportNotReachedException : IOException
{
    public TransportNotReachedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
