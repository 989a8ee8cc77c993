/*
 * Stand-in for the AsyncEnumerator package (namespace System.Collections.Async), which no registry
 * here serves. It holds only the members the program calls. The producer function runs when
 * ForEachAsync asks for items; each ReturnAsync waits until the consumer's action for that item
 * has finished, and any exception of the producer or the action comes out of ForEachAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace System.Collections.Async
{
    public interface IAsyncEnumerable<T>
    {
        /// <summary>
        /// Runs the producer, calling action for each item it returns, and ends when the producer does.
        /// </summary>
        Task ForEachAsync(Func<T, Task> action, CancellationToken cancellationToken);
    }

    public class AsyncEnumerator<T>
    {
        public class Yield
        {
            private readonly Func<T, Task> action;

            internal Yield(Func<T, Task> action, CancellationToken cancellationToken)
            {
                this.action = action;
                CancellationToken = cancellationToken;
            }

            /// <summary>
            /// The token that the consumer gave to ForEachAsync.
            /// </summary>
            public CancellationToken CancellationToken { get; }

            /// <summary>
            /// Hands the item to the consumer and returns once its action has finished.
            /// </summary>
            public Task ReturnAsync(T item) => action(item);
        }
    }

    public class AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly Func<AsyncEnumerator<T>.Yield, Task> enumerationFunction;

        public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> enumerationFunction)
        {
            this.enumerationFunction = enumerationFunction;
        }

        public Task ForEachAsync(Func<T, Task> action, CancellationToken cancellationToken)
            => enumerationFunction(new AsyncEnumerator<T>.Yield(action, cancellationToken));
    }
}
