using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ZalteNo
{
    /// <summary>
    /// A simple byte array based queue 
    /// </summary>
    public class ByteArrayQueue : ICloneable, ICollection
    {
        /// <summary>
        /// Byte arrays are queued as given; the queue holds references, so callers must not change
        /// an array after enqueuing it.
        /// </summary>
        Queue<byte[]> _queue;
        /// <summary>
        /// Read offset into the head array; bytes before it are already consumed. Always 0 when the
        /// head array is untouched.
        /// </summary>
        int _pos = 0;
        /// <summary>
        /// Total unread bytes across all arrays, i.e. sum of lengths minus _pos.
        /// </summary>
        int _count = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ByteArrayQueue"/> class.
        /// </summary>
        public ByteArrayQueue()
        {
            _queue = new Queue<byte[]>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ByteArrayQueue"/> class.
        /// </summary>
        /// <param name="capacity">Custom initial capacity</param>
        public ByteArrayQueue(int capacity)
        {
            _queue = new Queue<byte[]>(capacity);
        }

        /// <summary>
        /// Gets the number of elements contained in this queue
        /// </summary>
        /// <value></value>
        public int Count
        {
            get { return _count; }
        }

        /// <summary>
        /// Returns the inner queue
        /// </summary>
        public object SyncRoot
        {
            //here it just retruns the inner queue as sync root object
            get { return _queue; }
        }

        /// <summary>
        /// Always returns false
        /// </summary>
        public bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// Removes all elements from the queue.
        /// </summary>
        public void Clear()
        {
            _queue.Clear();
            _count = 0;
            _pos = 0;
        }

        /// <summary>
        /// Copies the elements to an System.Collections.ICollection, starting at a particular System.Array index.
        /// </summary>
        /// <param name="array">
        /// The one-dimensional System.Array that is the destination of the elements copied from queue. The array must have zero-based indexing.
        /// </param>
        /// <param name="index">The zero-based index in array at which copying begins</param>
        public void CopyTo(Array array, int index)
        {
            // Copies nothing on an empty queue, so the destination keeps its contents.
            if (_count <= 0)
            {
                return;
            }

            // Space available from index to the end of the destination, at most the bytes queued;
            // this is also the number of bytes consumed.
            int bytesToCopy = Math.Min(array.Length - index, _count);

            if (bytesToCopy <= 0)
            {
                return;
            }

            int consumedArrays = 0;
            _count -= bytesToCopy;

            // The queue is not modified inside the loop; consumed arrays are counted and removed
            // afterwards, since dequeuing during foreach would invalidate the enumerator.
            foreach (byte[] bytes in _queue)
            {
                int length = bytes.Length - _pos;

                // The rest of this array fits with room to spare, so take all of it and move on.
                // Example: arrays of 3 and 5 bytes, _pos 1, 6 bytes wanted: copy 2, then 4 of the
                // 5, leaving _pos 4.
                if (bytesToCopy > length)//not enough space left in the dest. array
                {
                    //we need more space to contain the byte array
                    Buffer.BlockCopy(bytes, _pos, array, index, length);

                    // Only the head array can have a nonzero offset; every later array starts at
                    // 0.
                    if (_pos > 0)
                    {
                        _pos = 0;
                    }

                    index += length;
                    bytesToCopy -= length;
                    consumedArrays++;
                }
                else //enough capacity to accomodate the data in the dest. array
                {
                    Buffer.BlockCopy(bytes, _pos, array, index, bytesToCopy);
                    _pos += bytesToCopy;

                    // An exact fit empties this array too, so it is removed and the offset resets
                    // rather than pointing past its end.
                    if (_pos >= bytes.Length)
                    {
                        consumedArrays++;
                        _pos = 0;
                    }

                    break;
                }
            }

            // Removes every array fully read in this call, in order from the head.
            while (consumedArrays-- > 0)
            {
                _queue.Dequeue();
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the queue.
        /// </summary>
        /// <returns>A System.Collections.IEnumerator for the queue</returns>
        public IEnumerator GetEnumerator()
        {
            // Enumerates unread bytes only, starting at the current offset into the head array.
            return new ByteArrayQueue.Enumerator(this);
        }

        /// <summary>
        /// Enqueues the specified byte array.
        /// </summary>
        /// <param name="byteArray">The byte array to be Enqueued.</param>
        public void Enqueue(byte[] byteArray)
        {
            // Counted before queuing; a null array throws here and leaves the queue unchanged.
            _count += byteArray.Length;
            _queue.Enqueue(byteArray);
        }

        /// <summary>
        /// Enqueues the specified char array.
        /// </summary>
        /// <param name="charArray">The char array to be Enqueued.</param>
        public void Enqueue(char[] charArray)
        {
            // Stored as UTF-8, so Count grows by the encoded byte length, not the char count.
            Enqueue(System.Text.Encoding.UTF8.GetBytes(charArray));
        }

        /// <summary>
        /// Enqueues the specified string.
        /// </summary>
        /// <param name="str">The string to be Enqueued.</param>
        public void Enqueue(string str)
        {
            Enqueue(System.Text.Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Dequeues a size bytes data from the queue.
        /// </summary>
        /// <param name="size">byte size to be dequeued</param>
        /// <returns>a new byte array that has a length of <paramref name="size"/></returns>
        public byte[] Dequeue(int size)
        {
            // Throws on an empty queue instead of returning an empty array.
            if (_count <= 0)
            {
                throw new InvalidOperationException("Empty queue!");
            }

            if (size <= 0)
            {
                throw new InvalidOperationException(String.Format("Dequeue with invalid size : {0}!", size));
            }

            // Asking for more than is queued returns all remaining bytes, so the result may be
            // shorter than size.
            if (size > _count)
            {
                size = _count;
            }

            byte[] retArray = new byte[size];
            // CopyTo both fills the result and consumes the bytes from the queue.
            CopyTo(retArray, 0);

            return retArray;
        }

        /// <summary>
        /// Creates a new System.Object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance</returns>
        public object Clone()
        {
            // The read offset and count are carried over, so the clone holds the same unread bytes.
            ByteArrayQueue cloned = new ByteArrayQueue();

            foreach (byte[] item in _queue)
            {
                // Each array is copied so later changes to queued arrays do not show in the copy.
                cloned.Enqueue(item.Clone() as byte[]);
            }

            cloned._pos = _pos;
            cloned._count = _count;
            return cloned;
        }

        /// <summary>
        /// Enumerates the bytes of a <see cref="ByteArrayQueue"/>.
        /// </summary>
        public struct Enumerator : IEnumerator<byte>
        {
            ByteArrayQueue _queue;
            int _pos;
            IEnumerator _enumerator;

            /// <summary>
            /// Initializes a new instance of the <see cref="Enumerator"/> structure for the
            /// <see cref="ByteArrayQueue"/>.
            /// </summary>
            /// <param name="queue">The queue.</param>
            public Enumerator(ByteArrayQueue queue)
            {
                _queue = queue;
                // -1 marks before-first; Current throws until MoveNext has run.
                _pos = -1;//start from index -1
                _enumerator = queue._queue.GetEnumerator();
            }

            /// <summary>
            /// Gets the element at the current position of the enumerator.
            /// </summary>
            /// 
            /// <returns>
            /// The element in the <see cref="ByteArrayQueue"/> at the current position of the enumerator.
            /// </returns>
            public byte Current
            {
                get
                {
                    if (_pos < 0)
                    {
                        throw new InvalidOperationException();
                    }
                    return (this._enumerator.Current as byte[])[_pos];
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            /// <summary>
            /// Releases all resources used by the <see cref="Enumerator"/>.
            /// </summary>
            public void Dispose()
            {
                _pos = -1;
                _queue = null;
                _enumerator = null;
            }

            /// <summary>
            /// Advances the enumerator to the next element of the <see cref="ByteArrayQueue"/>.
            /// </summary>
            /// <returns>
            /// true if the enumerator was advanced to the next byte; otherwise false.
            /// </returns>
            public bool MoveNext()
            {
                if (_pos < 0)
                {
                    if (!_enumerator.MoveNext())
                    {
                        return false;
                    }

                    // The first call starts at the queue's read offset, skipping consumed bytes of
                    // the head array.
                    _pos = _queue._pos;//use start position for the first byte array
                }
                else
                {
                    _pos++;
                }

                // Past the end of an array, steps to the next one; empty arrays are skipped.
                while (_pos >= (_enumerator.Current as byte[]).Length)
                {
                    if (!_enumerator.MoveNext())
                    {
                        // After the last byte: Current throws again, and the inner enumerator stays
                        // at its end, so later calls return false too.
                        _pos = -1;
                        return false;
                    }

                    _pos = 0;
                }

                return true;
            }

            /// <summary>
            /// Sets the enumerator to its initial position, which is before the first element in the collection.
            /// </summary>
            public void Reset()
            {
                // Resets to before-first; the next MoveNext restarts from the queue's read offset.
                _enumerator.Reset();
                _pos = -1;
            }
        }
    }
}
