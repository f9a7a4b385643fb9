using System.Collections;
using System.Collections.Generic;
using global::System;

namespace BellaLio.App.Interop
{
    /// <summary>
    /// Array-like wrapper used in generated code to avoid allocating / copying
    /// arrays in hot paths in generated code.
    /// </summary>
#if !XAML_TYPEINFO_BUILDTASK_UNIT_TESTS
    internal
#else
    public
#endif
    sealed class ArrayListWrapper<T0> : IEnumerable, ICollection, IList, 
        IEnumerable<T0>, IReadOnlyCollection<T0>, IReadOnlyList<T0>, ICollection<T0>, IList<T0>
    {
        public ArrayListWrapper(T0[] items)
        {
            _items = items;
        }

        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator();  }
        int ICollection.Count => _items.Length;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }

        object IList.this[int i] { get => _items[i]; set => throw new NotSupportedException(); }
        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;
        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        bool IList.Contains(object value) => ((IList)_items).Contains(value);
        int IList.IndexOf(object value) => ((IList)_items).IndexOf(value);
        void IList.Insert(int i, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        void IList.RemoveAt(int i) => throw new NotSupportedException();

        IEnumerator<T0> IEnumerable<T0>.GetEnumerator() { return ((IEnumerable<T0>)_items).GetEnumerator(); }
        int IReadOnlyCollection<T0>.Count => _items.Length;
        T0 IReadOnlyList<T0>.this[int i] { get => _items[i]; }

        int ICollection<T0>.Count => _items.Length;
        bool ICollection<T0>.IsReadOnly => true;
        void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();
        void ICollection<T0>.Clear() => throw new NotSupportedException();
        bool ICollection<T0>.Contains(T0 item) => ((ICollection<T0>)_items).Contains(item);
        void ICollection<T0>.CopyTo(T0[] array, int index) => ((ICollection<T0>)_items).CopyTo(array, index);
        bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();

        T0 IList<T0>.this[int i] { 
            get => _items[i]; 
            set => throw new NotSupportedException(); 
        }
        int IList<T0>.IndexOf(T0 item) => ((IList<T0>)_items).IndexOf(item);
        void IList<T0>.Insert(int i, T0 item) => throw new NotSupportedException();
        void IList<T0>.RemoveAt(int i) => throw new NotSupportedException();
        
        private readonly T0[] _items;
    }

    /// <summary>
    /// Wrapper used in generated code to marshal an object as a collection or
    /// dictionary to avoid allocating / copying arrays in hot paths.
    /// </summary>
#if !XAML_TYPEINFO_BUILDTASK_UNIT_TESTS
    internal
#else
    public
#endif
    sealed class SingleItemListWrapper<T0> : IEnumerable, ICollection, IList,
        IEnumerable<T0>, IReadOnlyCollection<T0>, IReadOnlyList<T0>, ICollection<T0>, IList<T0>
    {
        public SingleItemListWrapper(T0 item)
        {
            _item = item;
        }

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(_item);
        int ICollection.Count => 1;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array target, int index) { target.SetValue(_item, index); }
        #endregion IEnumerable

        #region IList
        object IList.this[int i] { 
            get => (i == 0) ? _item : throw new IndexOutOfRangeException(); 
            set => throw new NotSupportedException(); 
        }
        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;
        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        bool IList.Contains(object value) => EqualityComparer<T0>.Default.Equals(_item, (T0)value);
        int IList.IndexOf(object value) => EqualityComparer<T0>.Default.Equals(_item, (T0)value) ? 0 : -1;
        void IList.Insert(int i, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        void IList.RemoveAt(int i) => throw new NotSupportedException();
        #endregion IList

        #region Generic
        IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => new Enumerator(_item);
        int IReadOnlyCollection<T0>.Count => 1;
        T0 IReadOnlyList<T0>.this[int i] => (i == 0) ? _item : throw new IndexOutOfRangeException();

        int ICollection<T0>.Count => 1;
        bool ICollection<T0>.IsReadOnly => true;
        void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();
        void ICollection<T0>.Clear() => throw new NotSupportedException();
        bool ICollection<T0>.Contains(T0 item) => EqualityComparer<T0>.Default.Equals(_item, item);
        void ICollection<T0>.CopyTo(T0[] target, int index) { target[index] = _item; }
        bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();

        T0 IList<T0>.this[int i] { 
            get => (i == 0) ? _item : throw new IndexOutOfRangeException(); 
            set => throw new NotSupportedException(); 
        }
        int IList<T0>.IndexOf(T0 item) => EqualityComparer<T0>.Default.Equals(_item, item) ? 0 : -1;
        void IList<T0>.Insert(int i, T0 item) => throw new NotSupportedException();
        void IList<T0>.RemoveAt(int i) => throw new NotSupportedException();
        #endregion Generic

        /// <summary>
        /// Enumerator over the single wrapped element.
        /// </summary> 
        private sealed class Enumerator : IEnumerator, IEnumerator<T0>
        {
            private readonly T0 _t;
            private bool _moved;
            public Enumerator(T0 t)
            {
                _t = t;
            }

            object IEnumerator.Current => _t;
            T0 IEnumerator<T0>.Current => _t;

            bool IEnumerator.MoveNext()
            {
                if (!_moved)
                {
                    return _moved = true;
                }
                
                return false;
            }

            void IEnumerator.Reset()
            {
                _moved = false;
            }

            #region Dispose
            void IDisposable.Dispose()
            {
                // Intentionally nothing, since we don't really need it and don't want boilerplate to be here.
            }
            #endregion Dispose
        }
        
        private readonly T0 _item;
    }

    /// <summary>
    /// Native entry point that ensures the Windows App Runtime is loaded.
    /// </summary>
    internal static class WindowsAppRuntimeNative
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
