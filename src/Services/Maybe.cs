using System.Collections;
using System.Collections.Generic;

namespace LANNOLOR.Services
{
    /// <summary>
    /// A value that may be missing: it enumerates as its one value, or as nothing when it was
    /// built from null.
    /// </summary>
    public class Maybe<T> : IEnumerable<T>
    {
        private T _value;

        public Maybe(T value)
        {
            _value = value;
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (_value != null)
                yield return _value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
