/*
 * Keeps items in a binary min-heap stored in a list. Slot 0 holds an Int64.MinValue sentinel, so
 * the root is at index 1 and the children of i are at 2i and 2i+1. Each key packs the priority
 * into the upper 32 bits and an insertion sequence number into the lower 32. Smaller priorities
 * therefore come out first, and equal priorities come out in insertion order. Every public member
 * locks on the instance.
 */
using System;
using System.Collections.Generic;

namespace welveTo
{
    public class PriorityQueue<T>: IPriorityQueue<T> where T : new()
    {
        readonly IList<KeyValuePair<long, T>> m_Heap = new List<KeyValuePair<long, T>>();

        uint SeqIndex = 0;

        public PriorityQueue()
        {
            // The sentinel stops sift-up at index 1, because no key is smaller than
            // Int64.MinValue.
            m_Heap.Add(new KeyValuePair<long, T>(Int64.MinValue, default(T)));
        }

        private void Swap(int x, int y)
        {
            if (x != y)
            {
                var tmp = m_Heap[x];
                m_Heap[x] = m_Heap[y];
                m_Heap[y] = tmp;
            }
        }
        public bool Enqueue(int Priority, T obj)
        {
            lock (this)
            {
                // For example, priority -10 with sequence 6 gives -10 * 2^32 + 6 = -42949672954,
                // which is below every priority-0 key (0 plus the sequence number).
                long k = Priority;
                k = k << 32;
                k |= SeqIndex;

                SeqIndex++;
                m_Heap.Add(new KeyValuePair<long, T>(k, obj));

                int i = m_Heap.Count - 1;
                while (true) {
                    int p = i / 2;
                    if (m_Heap[i].Key < m_Heap[p].Key) {
                        Swap(i, p);
                        i = p;
                    } else
                        break;
                }
                return true;
            }
        }
        public T Peek()
        {
            lock (this)
            {
                // When only the sentinel is left, this returns default(T) instead of throwing;
                // Dequeue does the same.
                int n = m_Heap.Count - 1;
                if (n < 1)
                    return default(T);
                return m_Heap[1].Value;
            }
        }
        public T Dequeue()
        {
            lock (this)
            {
                int n = m_Heap.Count - 1;
                if (n < 1)
                    return default(T);
                // The root swaps with the last slot, which is removed and returned. The item moved
                // to the root then sinks toward its smaller child until it is no larger than that
                // child. n is the old count, so after the removal the valid indices are 1 to n-1.
                Swap(1, n);
                var val = m_Heap[n].Value;
                m_Heap.RemoveAt(n);
                //noo need to adjust if length is 1
                if (n == 1)
                    return val;
                //adjust the tree
                for (int i = 1; ;) {
                    int r = i * 2;
                    if (r + 1 < n) {
                        if (m_Heap[r].Key > m_Heap[r + 1].Key)
                            r++;
                    } else if (!(r < n))
                        break;
                    if (i * 2 != n) {
                        if (m_Heap[i].Key > m_Heap[r].Key) {
                            Swap(i, r);
                            i = r;
                        } else
                    break;
                    }
                }
                return val;
            }
        }

        public int Count
        {
            get
            {
                lock (this)
                {
                    return m_Heap.Count - 1;
                }
            }
        }

        public void Clear()
        {
            lock (this)
            {
                m_Heap.Clear();
                // The new sentinel's value is never returned; only its key is compared.
                m_Heap.Add(new KeyValuePair<long, T>(Int64.MinValue, new T()));
            }
        }
    }
}
