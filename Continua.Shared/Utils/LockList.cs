using System;
using System.Collections.Concurrent;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// One lock per key: WithFuncLock runs the function for a key while no other call for that key runs.
    /// </summary>
    public class LockList<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, object> _locks = new ConcurrentDictionary<TKey, object>();

        public TValue WithFuncLock(TKey key, Func<TKey, TValue> func)
        {
            lock (_locks.GetOrAdd(key, _ => new object()))
            {
                return func(key);
            }
        }
    }
}
