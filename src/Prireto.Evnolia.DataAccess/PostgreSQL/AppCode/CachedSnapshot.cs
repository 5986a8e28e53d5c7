namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// A value loaded from the database and served from memory until it is older than its time to live; one load at a
/// time, the callers that come meanwhile wait for it. A failed load leaves the last value in place.
/// </summary>
public sealed class CachedSnapshot<T> where T : class
{
    private readonly TimeSpan _timeToLive;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private T? _value;
    private DateTime _loadedAtUtc;

    public CachedSnapshot(TimeSpan timeToLive)
    {
        _timeToLive = timeToLive;
    }

    /// <summary>The last value loaded, fresh or not; null before the first load.</summary>
    public T? Current => _value;

    public async Task<T> GetAsync(Func<Task<T>> load)
    {
        if (TryGetFresh(out var value))
        {
            return value;
        }

        await _loadLock.WaitAsync();
        try
        {
            if (TryGetFresh(out value))
            {
                return value;
            }

            return Store(await load());
        }
        finally
        {
            _loadLock.Release();
        }
    }

    public T Get(Func<T> load)
    {
        if (TryGetFresh(out var value))
        {
            return value;
        }

        _loadLock.Wait();
        try
        {
            if (TryGetFresh(out value))
            {
                return value;
            }

            return Store(load());
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private bool TryGetFresh(out T value)
    {
        value = _value!;
        return _value is not null && DateTime.UtcNow - _loadedAtUtc < _timeToLive;
    }

    private T Store(T value)
    {
        _loadedAtUtc = DateTime.UtcNow;
        _value = value;
        return value;
    }
}
