namespace Google.Draroro.Utils
{
    // Thread-safe mutable values. They are structs: hold them as fields and never copy them, or the
    // operations apply to the copy.

    internal struct AtomicInteger
    {
        private int _value;

        internal int Value
        {
            get => Volatile.Read(ref _value);
            set => Volatile.Write(ref _value, value);
        }

        internal bool CompareAndSet(int from, int to) => Interlocked.CompareExchange(ref _value, to, from) == from;

        internal int GetAndSet(int value) => Interlocked.Exchange(ref _value, value);

        /// <summary>
        /// Moves up to <paramref name="value"/> only from below it; true when it moved.
        /// </summary>
        internal bool SetIfLessThan(int value)
        {
            for (int current = Value; current < value; current = Value)
            {
                if (CompareAndSet(current, value))
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal struct AtomicBoolean
    {
        private AtomicInteger _value;

        internal bool Value
        {
            get => _value.Value != 0;
            set => _value.Value = value ? 1 : 0;
        }

        internal bool CompareAndSet(bool from, bool to) => _value.CompareAndSet(from ? 1 : 0, to ? 1 : 0);

        internal bool GetAndSet(bool value) => _value.GetAndSet(value ? 1 : 0) != 0;
    }

    internal struct AtomicReference<T> where T : class
    {
        private T _value;

        internal T Value
        {
            get => Volatile.Read(ref _value);
            set => Volatile.Write(ref _value, value);
        }

        internal bool CompareAndSet(T from, T to) => ReferenceEquals(Interlocked.CompareExchange(ref _value, to, from), from);

        internal T GetAndSet(T value) => Interlocked.Exchange(ref _value, value);
    }
}
