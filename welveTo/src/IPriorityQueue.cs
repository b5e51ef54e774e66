/*
 * Declares a queue whose Enqueue takes an int priority with each item and reports success as a
 * bool.
 */
namespace welveTo {
    public interface IPriorityQueue<T> {
        bool Enqueue(int Priority, T obj);
        T Peek();
        T Dequeue();
        int Count { get; }
        void Clear();
    }
}
