/*
 * Maps each TransportType to one ITransport and tracks a current type, which can only be set to a
 * registered type. Get and GetCurrent throw when the type has no entry, and disposing the registry
 * disposes every registered transport while ignoring individual failures.
 */
namespace BriteRio.Transport;

public class TransportRegistry : IDisposable
{
    private readonly Dictionary<TransportType, ITransport> _transports = new();
    /// <summary>
    /// Holds the enum default until set, so GetCurrent throws unless that default type was
    /// registered.
    /// </summary>
    private TransportType _currentType;
    private bool _disposed;

    public void Register(TransportType type, ITransport transport)
    {
        // Registering a type again replaces the earlier transport without disposing it.
        _transports[type] = transport;
    }

    public ITransport Get(TransportType type)
    {
        if (!_transports.TryGetValue(type, out var transport))
        {
            throw new InvalidOperationException($"Transport '{type}' is not registered.");
        }
        return transport;
    }

    public ITransport GetCurrent()
    {
        return Get(_currentType);
    }

    public TransportType CurrentType
    {
        get => _currentType;
        set
        {
            if (!_transports.ContainsKey(value))
            {
                throw new InvalidOperationException($"Transport '{value}' is not registered.");
            }
            _currentType = value;
        }
    }

    public IEnumerable<TransportType> RegisteredTypes => _transports.Keys;

    public bool IsRegistered(TransportType type) => _transports.ContainsKey(type);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (var transport in _transports.Values)
        {
            try
            {
                transport.Dispose();
            }
            catch
            {
            }
        }
    }
}
