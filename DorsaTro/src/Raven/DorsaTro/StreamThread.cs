/*
 * Reads lines from a StreamReader on a separate worker thread and hands each line to the
 * MessageEvent subscribers. A caller sets Stream, subscribes, and then calls Start. While the
 * worker is alive, the event accessors and the Name and Stream setters refuse changes, and all of
 * them share one lock on the instance with Start, Stop and Abort. Stop only sets a flag that the
 * worker checks between reads, while Abort ends the worker at once.
 */
using System;
using System.IO;
using System.Threading;

namespace Raven.DorsaTro
{
    /// <summary>
    /// This class monitors the input from the stream and passes messages from
    /// the stream to the client via the MessageEvent. This is done by a seperate 
    /// thread so as not to stall the parent thread when waiting for input from the
    /// stream.
    /// </summary>
    sealed internal class StreamThread
    {
        /// <summary>
        /// This defines the method signature that will
        /// accept messages from the stream. To recieve messages
        /// from the thread, subscribe to the MessageEvent defined below.
        /// </summary>
        public delegate void MessageDelegate(string message);

        /// <summary>
        /// Invoked directly on the worker thread, so every subscriber runs on that thread rather
        /// than on the thread that called Start.
        /// </summary>
        private event MessageDelegate messageEvent; // This is the event handler
        private StreamReader stream; // This is the stream we'll be processing
        private Thread thread; // This is the actual thread
        /// <summary>
        /// Starts true so that an unstarted instance counts as stopped; Start clears it, Stop sets
        /// it, and the worker tests it once per line.
        /// </summary>
        private bool doStop = true; // When true the thread exits
        public string name = String.Empty; // This is the thread name

        public StreamThread()
        {
        }

        /// <summary>
        /// This event is the communications method between the subscribers and
        /// this thread. Attempting to change the listeners while running
        /// will throw an exception.
        /// </summary>
        public event MessageDelegate MessageEvent
        {
            add
            {
                lock (this)
                {
                    if ( IsRunning )
                    {
                        throw new InvalidOperationException(
                            "MessageEvent may not be changed while the thread is running");
                    }

                    messageEvent += value;
                }
            }

            remove
            {
                lock (this)
                {
                    if (IsRunning)
                    {
                        throw new InvalidOperationException(
                            "MessageEvent may not be changed while the thread is running");
                    }

                    messageEvent -= value;
                }
            }
        }

        /// <summary>
        /// This defines the thread name used for debugging.
        /// It can't be changed while the thread is running.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                lock (this)
                {
                    if (IsRunning)
                    {
                        throw new InvalidOperationException(
                            "Name may not be changed while the thread is running");
                    }
                    name = value;
                }
            }
        }

        /// <summary>
        /// This returns true if the thread is still running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // The reference is null before the first Start, after Abort and once Process has
                // finished, so in each of these cases this reports false.
                if (thread != null)
                {
                    return thread.IsAlive;
                }
                return false;
            }
        }
        /// <summary>
        /// This is the stream to be processed. It can not be 
        /// changed while the thread is running.
        /// </summary>
        public StreamReader Stream
        {
            get
            {
                return stream;
            }
            set
            {
                lock (this)
                {
                    if (IsRunning)
                    {
                        throw new InvalidOperationException(
                            "Stream may not be changed while the thread is running");
                    }
                    stream = value;
                }
            }
        }

        /// <summary>
        /// This will force the thread to abort.
        /// Use with care. Can not be called from a subscriber.
        /// </summary>
        public void Abort()
        {
            lock (this)
            {
                if (thread != null)
                {
                    // Aborting raises ThreadAbortException in the worker, and the worker's finally
                    // block still runs before it ends.
                    thread.Abort();
                    thread = null;
                }
            }
        }

        /// <summary>
        /// This starts up the thread. Any thread already running is aborted first.
        /// The parent should register a MessageEvent listener prior to 
        /// calling start. This starts up the thread, which is run until it is either aborted
        /// (very bad for serial usage) or the Stop is set by calling the Stop method. 
        /// </summary>
        public void Start()
        {
            // Force the thread to stop.
            Abort();
            // Abort runs before the lock is taken, so any previous worker is gone before the
            // checks below; if a check throws, no worker is left running.
            lock (this)
            {
                if (messageEvent == null)
                {
                    throw new InvalidOperationException(
                        "The MessageEvent is required to be set.");
                }

                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "The Stream is required to be set.");
                }
                // Cleared before the thread starts so that the loop's first test lets it read.
                doStop = false;

                thread = new Thread(new ThreadStart(Process));
                thread.Name = name;
                thread.Start();
            }
        }

        /// <summary>
        /// This will stop the thread gracefully after it finishes it's current work.
        /// No more MessageEvents are passed to the client. Does not immediately kill the thread.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                // A worker blocked in ReadLine keeps waiting, and it exits only after the next
                // line arrives and has been delivered.
                doStop = true;
            }
        }

        /// <summary>
        /// This method begins the message processing portion which runs in a thread.
        /// </summary>
        private void Process()
        {
            try
            {
                while (!doStop)
                {
                    // At end of stream ReadLine returns null, and that null is passed to
                    // subscribers once, as the end of the stream, and ends the worker.
                    string line = stream.ReadLine();
                    // An exception thrown by a subscriber leaves the loop and ends the worker, and
                    // the finally block still clears the reference.
                    messageEvent(line);
                    if (line == null)
                        break;
                    // Yields the rest of the time slice to other ready threads between lines.
                    Thread.Sleep(0);
                }
            }
            finally
            {
                // Clearing the reference makes IsRunning false as soon as the worker leaves, so
                // the setters and event accessors accept changes again. A worker that Start has
                // already replaced leaves the new worker's reference alone.
                Interlocked.CompareExchange(ref thread, null, Thread.CurrentThread);
            }
        }
    }
}
