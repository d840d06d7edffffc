/*
 * Tests that ByteArrayQueue acts as one byte stream over a queue of enqueued arrays. Count is the
 * number of unread bytes, and Dequeue reads across array boundaries. Enumeration, Clone and CopyTo
 * all see only the unread bytes. Each test builds its own queue, mostly through QueueOf.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalteNo.Tests
{
    public class ByteArrayQueueTests
    {
        /// <summary>
        /// Enqueues the arrays in the order given, so the test data spans several arrays.
        /// </summary>
        static ByteArrayQueue QueueOf(params byte[][] arrays)
        {
            var queue = new ByteArrayQueue();
            foreach (var array in arrays)
            {
                queue.Enqueue(array);
            }
            return queue;
        }

        [Fact]
        public void DequeueTakesBytesAcrossArrays()
        {
            var queue = QueueOf(new byte[] { 1, 2, 3 }, new byte[] { 4, 5 });
            // Count adds up every array: 3 + 2 + the two characters of "AB" gives 7.
            queue.Enqueue("AB");
            Assert.Equal(7, queue.Count);

            Assert.Equal(new byte[] { 1, 2 }, queue.Dequeue(2));
            Assert.Equal(5, queue.Count);
            // Reading 4 after 1,2 takes the last byte of the first array, all of the second and
            // the first character of the string.
            Assert.Equal(new byte[] { 3, 4, 5, (byte)'A' }, queue.Dequeue(4));
            Assert.Equal(1, queue.Count);
            Assert.Equal(Encoding.ASCII.GetBytes("B"), queue.Dequeue(1));
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void EnumerationYieldsUnreadBytesAndResets()
        {
            // The empty middle array must be passed over; after Dequeue(1), only 2,3,4,5 remain
            // unread.
            var queue = QueueOf(new byte[] { 1, 2, 3 }, new byte[0], new byte[] { 4, 5 });
            queue.Dequeue(1);

            Assert.Equal(new byte[] { 2, 3, 4, 5 }, queue.Cast<byte>().ToArray());

            var enumerator = queue.GetEnumerator();
            while (enumerator.MoveNext())
            {
            }
            // Past the end MoveNext stays false until Reset, which restarts at the first unread
            // byte (2), not at the first enqueued one.
            Assert.False(enumerator.MoveNext());
            enumerator.Reset();
            Assert.True(enumerator.MoveNext());
            Assert.Equal((byte)2, enumerator.Current);

            Assert.Empty(new ByteArrayQueue().Cast<byte>());
        }

        [Fact]
        public void CloneKeepsUnreadBytesAndIsIndependent()
        {
            var head = new byte[] { 1, 2, 3 };
            var queue = QueueOf(head, new byte[] { 4 });
            queue.Dequeue(1);

            var clone = (ByteArrayQueue)queue.Clone();
            // The clone still yields 2,3,4 after the caller's array changes, so it holds its own
            // copy of the bytes. Dequeuing from the original leaves the clone's count at 3.
            head[2] = 9;
            queue.Dequeue(2);

            Assert.Equal(3, clone.Count);
            Assert.Equal(new byte[] { 2, 3, 4 }, clone.Dequeue(3));
            Assert.Equal(1, queue.Count);
        }

        [Fact]
        public void CopyToLargerArrayTakesAllBytesAndEmptiesQueue()
        {
            var queue = QueueOf(new byte[] { 1, 2 }, new byte[] { 3 });
            var array = new byte[6];

            // Bytes go in from index 1, the rest of the array stays zero, and the queue is
            // drained.
            queue.CopyTo(array, 1);

            Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 0 }, array);
            Assert.Equal(0, queue.Count);
            // The queue must still accept and return bytes after CopyTo has drained it.
            queue.Enqueue(new byte[] { 7 });
            Assert.Equal(new byte[] { 7 }, queue.Dequeue(1));
        }

        [Fact]
        public void DequeueErrorsAndShortReads()
        {
            Assert.Throws<InvalidOperationException>(() => new ByteArrayQueue().Dequeue(1));

            var queue = QueueOf(new byte[] { 1, 2 }, new byte[] { 3 });
            // A count of zero throws even though bytes remain.
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue(0));

            queue.Dequeue(1);
            // Asking for more than remains returns what is left, 2 and 3, rather than throwing.
            Assert.Equal(new byte[] { 2, 3 }, queue.Dequeue(10));
            Assert.Equal(0, queue.Count);
        }
    }
}
