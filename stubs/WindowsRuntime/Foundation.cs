// Stands in for the Windows Runtime off Windows: the asynchronous actions and operations that the
// socket and stream stand-ins return, and the extensions in System that await them.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// These interfaces are empty here, unlike Windows, where they carry IAsyncInfo's status,
    /// cancellation and completion members; only the extensions below can use these objects.
    /// </summary>
    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class AsyncAction : IAsyncAction
    {
        internal AsyncAction(Task task, Action cancel)
        {
            Task = task;
            Cancel = cancel;
        }

        internal Task Task { get; }

        internal Action Cancel { get; }
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static async Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
        {
            AsyncAction action = (AsyncAction)source;

            using (cancellationToken.Register(action.Cancel))
            {
                try
                {
                    await action.Task.ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((AsyncAction)source).Task.GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task.GetAwaiter();
        }
    }
}
