// Stand-in for UniTask (Cysharp.Threading.Tasks). Not UniTask: UniTask, UniTask<T> and UniTaskVoid
// as async return types, whose continuations all run on the stand-in engine's frame loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming { Update }

    /// <summary>The completion behind a UniTask; a fault that nobody awaits is logged at the end of the frame.</summary>
    public sealed class UniTaskPromise
    {
        static readonly List<UniTaskPromise> s_faulted = new();

        readonly List<Action> _continuations = new();
        Exception _exception;
        object _result;
        bool _observed;

        public bool IsCompleted { get; private set; }

        public void TrySetResult(object result) => Complete(result, null);

        public void TrySetException(Exception exception) => Complete(null, exception);

        void Complete(object result, Exception exception)
        {
            if (IsCompleted) return;
            IsCompleted = true;
            _result = result;
            _exception = exception;
            if (exception != null && !_observed) s_faulted.Add(this);
            foreach (var continuation in _continuations) continuation();
            _continuations.Clear();
        }

        public void OnCompleted(Action continuation)
        {
            _observed = true;
            if (IsCompleted) continuation();
            else _continuations.Add(continuation);
        }

        public object GetResult()
        {
            _observed = true;
            if (_exception != null) ExceptionDispatchInfo.Throw(_exception);
            return _result;
        }

        internal static void ReportUnobserved()
        {
            foreach (var promise in s_faulted)
                if (!promise._observed) Debug.LogException(promise._exception);
            s_faulted.Clear();
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly UniTaskPromise _promise;

        public UniTask(UniTaskPromise promise) => _promise = promise;

        public Awaiter GetAwaiter() => new(_promise);

        /// <summary>Resumes on the next frame.</summary>
        public static UniTask Yield() => Poll(() => true);

        /// <summary>Resumes once that much game time has passed, and never in the same frame.</summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            long due = Engine.Milliseconds + millisecondsDelay;
            return Poll(() => Engine.Milliseconds >= due);
        }

        /// <summary>Tests the predicate on each following frame, never at once.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => Poll(predicate);

        static UniTask Poll(Func<bool> ready)
        {
            var promise = new UniTaskPromise();
            Engine.Wait(() =>
            {
                try
                {
                    if (!ready()) return false;
                    promise.TrySetResult(null);
                }
                catch (Exception e)
                {
                    promise.TrySetException(e);
                }
                return true;
            });
            return new UniTask(promise);
        }

        /// <summary>Completes with the index of the first task to complete; what the others do later is dropped.</summary>
        public static UniTask<int> WhenAny(params UniTask[] tasks)
        {
            var promise = new UniTaskPromise();
            for (int i = 0; i < tasks.Length; i++)
            {
                int index = i;
                var awaiter = tasks[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        promise.TrySetResult(index);
                    }
                    catch (Exception e)
                    {
                        promise.TrySetException(e);
                    }
                });
            }
            return new UniTask<int>(promise);
        }

        public UniTask ContinueWith(Action continuation) => Then(this, continuation);

        public UniTask ContinueWith(Func<UniTask> continuation) => Then(this, continuation);

        static async UniTask Then(UniTask task, Action continuation)
        {
            await task;
            continuation();
        }

        static async UniTask Then(UniTask task, Func<UniTask> continuation)
        {
            await task;
            await continuation();
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTaskPromise _promise;

            public Awaiter(UniTaskPromise promise) => _promise = promise;

            public bool IsCompleted => _promise == null || _promise.IsCompleted;
            public void GetResult() => _promise?.GetResult();
            public void OnCompleted(Action continuation)
            {
                if (_promise == null) continuation();
                else _promise.OnCompleted(continuation);
            }
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly UniTaskPromise _promise;

        public UniTask(UniTaskPromise promise) => _promise = promise;

        public Awaiter GetAwaiter() => new(_promise);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTaskPromise _promise;

            public Awaiter(UniTaskPromise promise) => _promise = promise;

            /// <summary>
            /// A default UniTask&lt;T&gt; has no promise, so awaiting it throws
            /// NullReferenceException here. In UniTask it counts as completed with default(T).
            /// </summary>
            public bool IsCompleted => _promise.IsCompleted;
            public T GetResult() => (T)_promise.GetResult();
            public void OnCompleted(Action continuation) => _promise.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _promise.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncUniTaskMethodBuilder<object> _builder;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => new(_builder.Promise);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => _builder.SetResult(null);
        public void SetException(Exception exception) => _builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
            _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine =>
            _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        UniTaskPromise _promise;

        internal UniTaskPromise Promise => _promise ??= new UniTaskPromise();

        public static AsyncUniTaskMethodBuilder<T> Create() => default;
        public UniTask<T> Task => new(Promise);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T result) => Promise.TrySetResult(result);
        public void SetException(Exception exception) => Promise.TrySetException(exception);

        /// <summary>Makes the promise first, so that the boxed copy of the state machine completes the same one.</summary>
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _ = Promise;
            Builders.Resume(ref awaiter, stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine =>
            AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>An exception in an async UniTaskVoid method is logged.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => Debug.LogException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
            Builders.Resume(ref awaiter, stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine =>
            Builders.Resume(ref awaiter, stateMachine);
    }

    static class Builders
    {
        /// <summary>Boxes the state machine as it stands (its builder already holds the promise) and resumes the box.</summary>
        public static void Resume<TAwaiter>(ref TAwaiter awaiter, IAsyncStateMachine stateMachine) where TAwaiter : INotifyCompletion =>
            awaiter.OnCompleted(stateMachine.MoveNext);
    }
}
