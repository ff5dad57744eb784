/*
 * Stand-in for the mod loader's ThreadingHelper: SynchronizingObject is an ISynchronizeInvoke
 * whose BeginInvoke queues the delegate for the main thread, where the next frame runs it (a
 * FileSystemWatcher given it raises its events that way). The helper is a MonoBehaviour on a
 * hidden GameObject, created by the first read of SynchronizingObject (on the main thread) and
 * again after EngineLoop.Reset destroyed it; a new helper starts with an empty queue.
 * Its Update runs every delegate queued before it; an exception is logged and kept for EndInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
{
    private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
    private static readonly object QueueLock = new object();
    private static ThreadingHelper _instance;
    private static Thread _mainThread;
    private static List<Call> _queue = new List<Call>();

    public static ISynchronizeInvoke SynchronizingObject
    {
        get
        {
            if (_instance == null)
            {
                _mainThread = Thread.CurrentThread;
                lock (QueueLock) _queue = new List<Call>();
                var host = new GameObject("BepInEx_ThreadingHelper") { hideFlags = HideFlags.HideAndDontSave };
                _instance = host.AddComponent<ThreadingHelper>();
            }
            return _instance;
        }
    }

    public bool InvokeRequired => Thread.CurrentThread != _mainThread;

    public IAsyncResult BeginInvoke(Delegate method, object[] args)
    {
        var call = new Call(method, args);
        lock (QueueLock) _queue.Add(call);
        return call;
    }

    public object EndInvoke(IAsyncResult result)
    {
        var call = (Call)result;
        call.AsyncWaitHandle.WaitOne();
        if (call.Error != null) throw call.Error;
        return call.Result;
    }

    public object Invoke(Delegate method, object[] args)
    {
        if (!InvokeRequired) return method.DynamicInvoke(args);
        return EndInvoke(BeginInvoke(method, args));
    }

    private void Update()
    {
        List<Call> due;
        lock (QueueLock)
        {
            due = _queue;
            _queue = new List<Call>();
        }
        foreach (Call call in due)
        {
            try { call.Result = call.Method.DynamicInvoke(call.Args); }
            catch (Exception error)
            {
                call.Error = error.InnerException ?? error;
                Log.LogError(call.Error);
            }
            call.Complete();
        }
    }

    private sealed class Call : IAsyncResult
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public Call(Delegate method, object[] args)
        {
            Method = method;
            Args = args;
        }

        public Delegate Method { get; }

        public object[] Args { get; }

        public object Result { get; set; }

        public Exception Error { get; set; }

        public bool IsCompleted { get; private set; }

        public WaitHandle AsyncWaitHandle => _done;

        public object AsyncState => null;

        public bool CompletedSynchronously => false;

        public void Complete()
        {
            IsCompleted = true;
            _done.Set();
        }
    }
}
