/*
 * Sends framed requests over a serial port that other code also uses, and pairs each response with
 * its request by command and sequence number. SendRequestAsync lets one caller through at a time.
 * It records the awaited command, sequence and completion source under _pendingLock, writes the
 * frame under the shared syncRoot, and then polls until that source completes or the timeout
 * passes. ReadFrames moves waiting bytes into _received and splits off whole frames. A response
 * completes the source only when it matches the request. An event reaches EventReceived only while
 * the background receiver runs. StartEventReceiver and StopEventReceiverAsync decide which thread
 * calls ReadFrames: the receiver loop, or the waiting request itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace torbedex.Protocol
{
    /// <summary>
    /// Sends one request at a time over the shared SerialPort. Every port access takes syncRoot,
    /// the lock device() also takes, and nothing waits while holding it. While the event receiver
    /// runs, it reads every frame: events go to EventReceived and responses to the waiting request;
    /// otherwise the request reads for itself.
    /// </summary>
    public class ProtocolClient
    {
        /// <summary>
        /// One delay serves both the request poll and the receiver loop, so a polled response is
        /// seen roughly one interval plus one read after it arrives.
        /// </summary>
        private const int PollIntervalMs = 5;

        private readonly SerialPort _port;
        private readonly object _syncRoot;
        /// <summary>
        /// Only one request can be in flight, which is why a single pending slot is enough for
        /// matching responses.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds bytes read but not yet taken as a frame, so a frame split across reads is
        /// completed by a later call. It is also the lock that keeps the request path and the
        /// receiver from working on the buffer at the same time.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();
        /// <summary>
        /// Guards _sequence and the three pending fields, which ReadFrames reads on whichever
        /// thread calls it.
        /// </summary>
        private readonly object _pendingLock = new object();

        /// <summary>
        /// The first request gets 1. In the default unchecked context, 255 wraps to 0.
        /// </summary>
        private byte _sequence;
        /// <summary>
        /// Null while no request waits; a response that arrives then is dropped.
        /// </summary>
        private TaskCompletionSource<ProtocolResponse> _pending;
        private ProtocolCommand _pendingCommand;
        private byte _pendingSequence;
        private CancellationTokenSource _receiverCancellation;
        /// <summary>
        /// Read without a lock by waiting requests; non-null from start until
        /// StopEventReceiverAsync has finished awaiting the loop.
        /// </summary>
        private volatile Task _receiverTask;

        public event Action<ProtocolFrame> EventReceived;

        public ProtocolClient(SerialPort port, object syncRoot)
        {
            if (port == null)
            {
                throw new ArgumentNullException("port");
            }
            if (syncRoot == null)
            {
                throw new ArgumentNullException("syncRoot");
            }
            _port = port;
            _syncRoot = syncRoot;
        }

        /// <summary>
        /// Reports whether the task field is set, not whether the loop is in the middle of a read.
        /// </summary>
        public bool IsEventReceiverRunning
        {
            get { return _receiverTask != null; }
        }

        /// <summary>
        /// Writes one request frame with a new sequence number and waits for the response with the
        /// same command and sequence, passing over other bytes. A result other than Success throws.
        /// </summary>
        public async Task<ProtocolResponse> SendRequestAsync(ProtocolCommand command, byte[] payload, int timeoutMs)
        {
            // No timeout and no token here, so a second caller waits out the whole previous
            // request, including its timeout.
            await _requestGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // TrySetResult runs inside ReadFrames while _received and _pendingLock are held.
                // This option keeps the awaiting code from continuing inline under those locks.
                TaskCompletionSource<ProtocolResponse> pending = new TaskCompletionSource<ProtocolResponse>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                byte[] frame;
                // The pending slot is filled before the write. A response the receiver reads right
                // after the write can then already be matched instead of being dropped.
                lock (_pendingLock)
                {
                    _sequence++;
                    _pendingCommand = command;
                    _pendingSequence = _sequence;
                    _pending = pending;
                    frame = ProtocolFrameCodec.Encode(ProtocolFrameKind.Request, command, _sequence, payload);
                }

                // If the port is closed, EnsureOpen throws here. The finally block still clears
                // _pending and releases the gate.
                lock (_syncRoot)
                {
                    EnsureOpen();
                    _port.Write(frame, 0, frame.Length);
                }

                // The timeout counts from after the write, so time spent waiting for the gate is
                // not part of it.
                Stopwatch elapsed = Stopwatch.StartNew();
                while (!pending.Task.IsCompleted)
                {
                    // Event frames read on this path are discarded, because ReadFrames raises
                    // events only while the receiver runs.
                    if (!IsEventReceiverRunning)
                    {
                        ReadFrames();
                    }
                    // Checking again right after the read returns a just-read response without a
                    // timeout check or a delay.
                    if (pending.Task.IsCompleted)
                    {
                        break;
                    }
                    // Time is checked only between polls, so timeoutMs 0 still performs one read
                    // before throwing, and the real wait can pass timeoutMs by about one poll.
                    if (elapsed.ElapsedMilliseconds >= timeoutMs)
                    {
                        throw new TimeoutException("The device did not answer " + command + " within " + timeoutMs + " ms.");
                    }
                    // The wait ends early when the receiver completes the source; otherwise it
                    // ends after 5 ms and the loop reads again.
                    await Task.WhenAny(pending.Task, Task.Delay(PollIntervalMs)).ConfigureAwait(false);
                }

                // The source is only ever completed with TrySetResult, so Result cannot be faulted
                // or cancelled here.
                ProtocolResponse response = pending.Task.Result;
                // A response with another result throws, and its payload is not returned.
                if (response.Result != ProtocolResult.Success)
                {
                    throw new InvalidOperationException("The device answered " + response.Result + " to " + command + ".");
                }
                return response;
            }
            finally
            {
                // Clearing the slot before the gate opens means a late response to this request
                // finds no pending slot and is ignored.
                lock (_pendingLock)
                {
                    _pending = null;
                }
                _requestGate.Release();
            }
        }

        /// <summary>
        /// Does nothing when the receiver already runs. A read error (such as a closed port) does
        /// not end the loop; StopEventReceiverAsync does.
        /// </summary>
        public void StartEventReceiver()
        {
            if (_receiverTask != null)
            {
                return;
            }

            // Each start has its own token source, captured by its own loop.
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _receiverCancellation = cancellation;
            _receiverTask = Task.Run(async () =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    try
                    {
                        // Errors such as a closed port are swallowed, and the loop tries again
                        // after the delay.
                        ReadFrames();
                    }
                    catch (Exception)
                    {
                    }
                    // The delay takes no token, so a stop can wait up to one interval plus one
                    // read for the loop to see the cancellation.
                    await Task.Delay(PollIntervalMs).ConfigureAwait(false);
                }
            });
        }

        public async Task StopEventReceiverAsync()
        {
            Task receiver = _receiverTask;
            if (receiver == null)
            {
                return;
            }

            // Cancel only sets the flag; the loop notices it at its next check.
            _receiverCancellation.Cancel();
            try
            {
                await receiver.ConfigureAwait(false);
            }
            finally
            {
                // The field is cleared only after the loop has ended. Until then, a waiting
                // request leaves reading to the receiver; after that, it reads for itself.
                _receiverTask = null;
            }
        }

        private void EnsureOpen()
        {
            if (!_port.IsOpen)
            {
                throw new InvalidOperationException("USB device is not connected.");
            }
        }

        /// <summary>
        /// Reads what the port already holds without waiting, then hands on every whole frame.
        /// </summary>
        private void ReadFrames()
        {
            // Lock order is _received, then _syncRoot, then _pendingLock. The port lock covers
            // only a read of bytes already buffered, so port writers are never held up by a wait.
            lock (_received)
            {
                lock (_syncRoot)
                {
                    EnsureOpen();
                    // Only what is already buffered is requested. Read may return fewer bytes than
                    // asked for, so only the `read` count is added.
                    int available = _port.BytesToRead;
                    if (available > 0)
                    {
                        byte[] chunk = new byte[available];
                        int read = _port.Read(chunk, 0, available);
                        for (int i = 0; i < read; i++)
                        {
                            _received.Add(chunk[i]);
                        }
                    }
                }

                ProtocolFrameKind kind;
                byte sequence;
                ProtocolFrame frame;
                // Each true result from TryTake yields one frame; the loop stops at the first
                // false and leaves whatever _received then holds for the next call.
                while (ProtocolFrameCodec.TryTake(_received, out kind, out sequence, out frame))
                {
                    if (kind == ProtocolFrameKind.Response)
                    {
                        lock (_pendingLock)
                        {
                            // A response with another command or sequence is dropped, as is one
                            // that arrives with no request waiting. For example, with
                            // GetCommonSettings sequence 7 pending, a late sequence-6 answer is
                            // ignored.
                            if (_pending != null && frame.Command == _pendingCommand && sequence == _pendingSequence)
                            {
                                // TrySetResult ignores any second matching response once the
                                // source has completed.
                                _pending.TrySetResult((ProtocolResponse)frame);
                            }
                        }
                    }
                    else if (kind == ProtocolFrameKind.Event && IsEventReceiverRunning)
                    {
                        RaiseEvent(frame);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the receiver's thread-pool thread while _received is locked. A slow handler
        /// therefore delays all further reads, including responses that waiting requests need.
        /// </summary>
        private void RaiseEvent(ProtocolFrame frame)
        {
            // Copying the delegate first keeps an unsubscribe between the null check and the call
            // from causing a null call.
            Action<ProtocolFrame> handler = EventReceived;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(frame);
            }
            catch (Exception)
            {
                // A failing handler must not stop the receiver.
            }
        }
    }
}
