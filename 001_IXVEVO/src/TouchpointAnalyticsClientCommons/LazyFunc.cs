using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A value made by a function on first use, and made again after <see cref="Reset"/>.
    /// </summary>
    public class LazyFunc<T>
    {
        private readonly Func<T> _factory;
        private readonly object _lock = new object();
        private bool _created;
        private T _value;

        public LazyFunc(Func<T> factory)
        {
            _factory = factory;
        }

        public bool IsValueCreated => _created;

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    if (!_created)
                    {
                        _value = _factory();
                        _created = true;
                    }
                    return _value;
                }
            }
        }

        /// <summary>
        /// A new wrapper over the same function: its value is made again on first use.
        /// </summary>
        public LazyFunc<T> Refresh()
        {
            return new LazyFunc<T>(_factory);
        }

        public void Reset()
        {
            lock (_lock)
            {
                _created = false;
                _value = default(T);
            }
        }
    }
}
