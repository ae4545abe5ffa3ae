// Stand-in for the Windows Runtime's Windows.Foundation and Windows.Foundation.Collections types
// that the module uses: an awaitable async operation with a settable Completed, and ValueSet.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TaskAwaiter<TResult> GetAwaiter();
    }

    /// <summary>
    /// An async operation over a task; a handler set on Completed runs once the task ends.
    /// </summary>
    public class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;
        private AsyncOperationCompletedHandler<TResult> _completed;

        public AsyncOperation(Task<TResult> task)
        {
            _task = task;
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get
            {
                return _completed;
            }
            set
            {
                _completed = value;
                _task.ContinueWith(t => value?.Invoke(this, t.IsFaulted ? AsyncStatus.Error : t.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed));
            }
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return _task.GetAwaiter();
        }
    }
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}
