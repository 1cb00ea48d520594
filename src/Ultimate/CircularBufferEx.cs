using System;
using System.Runtime.InteropServices;

namespace Ultimate.COMM.JY
{
    /// <summary>
    /// A thread-safe first-in first-out buffer of fixed capacity. Items of two-dimensional arrays
    /// are taken in row order. An Enqueue of more than the free room, or a Dequeue of more than is
    /// stored, moves nothing and returns -1.
    /// </summary>
    public class CircularBufferEx<T> : IDisposable where T : struct
    {
        private const int DefaultCapacity = 1024;
        private static readonly int ItemSize = Marshal.SizeOf(typeof(T));
        private readonly object _lock = new object();
        private T[] _items;
        private int _head;
        private int _count;

        public CircularBufferEx() : this(DefaultCapacity)
        {
        }

        public CircularBufferEx(int capacity)
        {
            _items = new T[capacity];
        }

        /// <summary>Capacity in items.</summary>
        public int BufferSize => _items.Length;

        /// <summary>Items stored.</summary>
        public int NumOfElement
        {
            get { lock (_lock) return _count; }
        }

        /// <summary>Free room in items.</summary>
        public int CurrentCapacity
        {
            get { lock (_lock) return _items.Length - _count; }
        }

        public int Enqueue(T[] data)
        {
            return Enqueue(data, data.Length);
        }

        public int Enqueue(T[] data, int count)
        {
            return Move(count, (bufIndex, userIndex, n) => Buffer.BlockCopy(data, userIndex * ItemSize, _items, bufIndex * ItemSize, n * ItemSize), true);
        }

        public int Enqueue(T[,] data)
        {
            if (data == null)
                return 0;
            return Move(data.Length, (bufIndex, userIndex, n) => Buffer.BlockCopy(data, userIndex * ItemSize, _items, bufIndex * ItemSize, n * ItemSize), true);
        }

        /// <summary>Enqueues count items read from buf, starting offset items in.</summary>
        public int Enqueue(IntPtr buf, int offset, int count)
        {
            return Move(count, (bufIndex, userIndex, n) => CopyPointer(buf, offset + userIndex, bufIndex, n, true), true);
        }

        public int Dequeue(ref T[] buf, int count)
        {
            T[] target = buf;
            return Move(count, (bufIndex, userIndex, n) => Buffer.BlockCopy(_items, bufIndex * ItemSize, target, userIndex * ItemSize, n * ItemSize), false);
        }

        public int Dequeue(ref T[,] buf, int count)
        {
            T[,] target = buf;
            return Move(count, (bufIndex, userIndex, n) => Buffer.BlockCopy(_items, bufIndex * ItemSize, target, userIndex * ItemSize, n * ItemSize), false);
        }

        /// <summary>Dequeues count items to buf, starting offset items in.</summary>
        public int Dequeue(IntPtr buf, int offset, int count)
        {
            return Move(count, (bufIndex, userIndex, n) => CopyPointer(buf, offset + userIndex, bufIndex, n, false), false);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _head = 0;
                _count = 0;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _items = new T[0];
                _head = 0;
                _count = 0;
            }
        }

        /// <summary>
        /// Moves count items in or out in at most two runs, the buffer wrapping at its end;
        /// copy(buffer index, user index, items) does one run.
        /// </summary>
        private int Move(int count, Action<int, int, int> copy, bool into)
        {
            lock (_lock)
            {
                if (count < 0 || (into ? _items.Length - _count : _count) < count)
                    return -1;
                int start = into ? (_head + _count) % Math.Max(_items.Length, 1) : _head;
                int first = Math.Min(count, _items.Length - start);
                if (first > 0)
                    copy(start, 0, first);
                if (count > first)
                    copy(0, first, count - first);
                if (into)
                    _count += count;
                else
                {
                    _head = (_head + count) % Math.Max(_items.Length, 1);
                    _count -= count;
                }
                return count;
            }
        }

        private unsafe void CopyPointer(IntPtr buf, int userIndex, int bufIndex, int n, bool into)
        {
            GCHandle handle = GCHandle.Alloc(_items, GCHandleType.Pinned);
            try
            {
                byte* items = (byte*)handle.AddrOfPinnedObject() + (long)bufIndex * ItemSize;
                byte* user = (byte*)buf + (long)userIndex * ItemSize;
                long bytes = (long)n * ItemSize;
                if (into)
                    Buffer.MemoryCopy(user, items, bytes, bytes);
                else
                    Buffer.MemoryCopy(items, user, bytes, bytes);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
