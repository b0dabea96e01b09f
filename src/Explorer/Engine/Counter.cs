/*
 * Keeps a plain reference count: AddRef increments it, and Release decrements it and reports true
 * once the count reaches zero or below.
 */
using Explorer.Model;

namespace Explorer.Engine
{
    public class Counter : ICountedPointer
    {
        private int _counter = 0;

        #region ICountedPointer Members

        public void AddRef()
        {
            _counter++;
        }

        public bool Release()
        {
            _counter--;
            if (_counter <= 0)
                return true;
            return false;
        }

        #endregion
    }
}
