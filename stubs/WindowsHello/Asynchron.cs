// Stand-in for the WinRT asynchronous types (Windows.Foundation.IAsyncOperation<T>, IAsyncAction)
// and for their AsTask() conversion from System.Runtime.WindowsRuntime
// (System.WindowsRuntimeSystemExtensions), as far as the program calls them. Each operation here
// wraps a Task.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }

    public interface IAsyncAction
    {
    }

    internal sealed class Vorgang<TResult> : IAsyncOperation<TResult>
    {
        internal Vorgang(Task<TResult> aufgabe) { Aufgabe = aufgabe; }
        internal Task<TResult> Aufgabe { get; }
    }

    internal sealed class Aktion : IAsyncAction
    {
        internal Aktion(Task aufgabe) { Aufgabe = aufgabe; }
        internal Task Aufgabe { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((Vorgang<TResult>)source).Aufgabe;
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return ((Aktion)source).Aufgabe;
        }
    }
}
