// Stand-in for Unity Addressables' operation handles (UnityEngine.ResourceManagement): written
// from this project's callers, not Unity's code. An operation finishes on the main thread in a
// later frame; a handle turns invalid once released, and then reads IsDone true while its other
// members throw.
using System;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement
{
    internal abstract class ResourceOperation
    {
        internal AsyncOperationStatus Status;
        internal bool IsDone;
        internal bool Released;
        internal Exception Error;

        internal abstract Task BaseTask { get; }
    }

    internal sealed class ResourceOperation<T> : ResourceOperation
    {
        private readonly TaskCompletionSource<T> _tcs = new TaskCompletionSource<T>();
        internal T Result;

        internal Task<T> Task => _tcs.Task;
        internal override Task BaseTask => _tcs.Task;

        /// <summary>Runs <paramref name="work"/> on the main thread next frame and finishes with its outcome.</summary>
        internal static ResourceOperation<T> Start(Func<ResourceOperation<T>, T> work, bool autoRelease = false)
        {
            var op = new ResourceOperation<T>();
            Engine.Context.Post(_ =>
            {
                T result = default;
                try
                {
                    result = work(op);
                    op.Status = op.Error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
                }
                catch (Exception e)
                {
                    op.Error = e;
                    op.Status = AsyncOperationStatus.Failed;
                }
                if (op.Status == AsyncOperationStatus.Failed)
                {
                    result = default;
                    Debug.LogError(op.Error);
                }
                op.Result = result;
                op.IsDone = true;
                // An auto-released handle is invalid by the time its awaiters resume.
                if (autoRelease) op.Released = true;
                // A failed load still completes the task (with default), as the callers await it unguarded.
                op._tcs.SetResult(result);
            }, null);
            return op;
        }
    }

    internal static class InvalidHandle
    {
        internal static Exception Error() => new InvalidOperationException("Attempting to use an invalid operation handle");
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly ResourceOperation<TObject> _op;

        internal AsyncOperationHandle(ResourceOperation<TObject> op) { _op = op; }

        private ResourceOperation<TObject> Op => IsValid() ? _op : throw InvalidHandle.Error();

        public Task<TObject> Task => Op.Task;
        public AsyncOperationStatus Status => Op.Status;
        public TObject Result => Op.Result;
        public bool IsDone => !IsValid() || _op.IsDone;
        public float PercentComplete => Op.IsDone ? 1f : 0f;

        public bool IsValid() => _op != null && !_op.Released;

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h._op);
    }

    public struct AsyncOperationHandle
    {
        internal readonly ResourceOperation _op;

        internal AsyncOperationHandle(ResourceOperation op) { _op = op; }

        private ResourceOperation Op => IsValid() ? _op : throw InvalidHandle.Error();

        public Task Task => Op.BaseTask;
        public AsyncOperationStatus Status => Op.Status;
        public bool IsDone => !IsValid() || _op.IsDone;
        public float PercentComplete => Op.IsDone ? 1f : 0f;

        public bool IsValid() => _op != null && !_op.Released;
    }
}
