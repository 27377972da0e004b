using System;
using System.Collections.Generic;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Runs the reads of one meter one at a time on its own thread. A waiting read of a higher
    /// TaskPriority goes before lower ones; reads of equal priority keep their order.
    /// </summary>
    public class MeterTaskQueue : IDisposable
    {
        /// <summary>
        /// How long a caller waits for its read before it gets null.
        /// </summary>
        private const int TaskTimeoutMs = 20000;

        private class MeterTask
        {
            public TaskPriority Priority;
            public long Sequence;
            public Func<object> Work;
            public object Result;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private readonly string _name;
        private readonly List<MeterTask> _tasks = new List<MeterTask>();
        private readonly object _lock = new object();
        private readonly Thread _thread;
        private long _sequence;
        private bool _stopRequested;
        private volatile bool _hasShutDown;

        public MeterTaskQueue(string name)
        {
            _name = name;
            _thread = new Thread(ProcessTasks);
            _thread.IsBackground = true;
            _thread.Name = "MeterTaskQueue " + name;
            _thread.Start();
        }

        /// <summary>
        /// True once the queue thread has ended.
        /// </summary>
        public bool HasShutDown
        {
            get { return _hasShutDown; }
        }

        /// <summary>
        /// Queues a read and waits for its result. Returns default(T) when the queue is stopped,
        /// the read throws or it does not end in time.
        /// </summary>
        public T Execute<T>(TaskPriority priority, Func<T> work)
        {
            MeterTask task = new MeterTask();
            task.Priority = priority;
            task.Work = () => work();
            lock (_lock)
            {
                if (_stopRequested)
                {
                    _log.Warn("MeterTaskQueue {0}: stopped, {1} read not done", _name, priority);
                    return default(T);
                }
                task.Sequence = _sequence++;
                _tasks.Add(task);
                Monitor.Pulse(_lock);
            }

            if (!task.Done.WaitOne(TaskTimeoutMs, false))
            {
                lock (_lock)
                    _tasks.Remove(task);
                _log.Warn("MeterTaskQueue {0}: {1} read timed out", _name, priority);
                return default(T);
            }
            task.Done.Close();
            return task.Result == null ? default(T) : (T)task.Result;
        }

        /// <summary>
        /// Lets the queue end: the read in progress finishes, waiting reads get null.
        /// </summary>
        public void StopProcessingTasks()
        {
            lock (_lock)
            {
                _stopRequested = true;
                Monitor.Pulse(_lock);
            }
        }

        public void Dispose()
        {
            StopProcessingTasks();
            if (Thread.CurrentThread != _thread)
                _thread.Join(TaskTimeoutMs);
        }

        private void ProcessTasks()
        {
            try
            {
                while (true)
                {
                    MeterTask task;
                    lock (_lock)
                    {
                        while (_tasks.Count == 0 && !_stopRequested)
                            Monitor.Wait(_lock);

                        if (_stopRequested)
                        {
                            foreach (MeterTask waiting in _tasks)
                                waiting.Done.Set();
                            _tasks.Clear();
                            return;
                        }

                        task = _tasks[0];
                        foreach (MeterTask t in _tasks)
                        {
                            if (t.Priority > task.Priority || (t.Priority == task.Priority && t.Sequence < task.Sequence))
                                task = t;
                        }
                        _tasks.Remove(task);
                    }

                    try
                    {
                        task.Result = task.Work();
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("MeterTaskQueue " + _name + ": " + task.Priority + " read failed", ex);
                    }
                    task.Done.Set();
                }
            }
            finally
            {
                _hasShutDown = true;
            }
        }
    }
}
