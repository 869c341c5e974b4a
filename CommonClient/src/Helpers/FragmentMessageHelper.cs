/*
 * Reassembles messages that arrive in fragments. Callers add FragmentMessages to the public
 * blocking collection, and a background thread started by the constructor groups them by their
 * Sha256 into PartialMessages. Once a message is whole and matches its hash, its bytes go to the
 * processRawMessage callback. Hash mismatches and errors are logged, and those messages are
 * dropped. Stop cancels the shared token source, which ends the loop, and waits up to a second for
 * the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Common.Client.Messages;

namespace Common.Client.Helpers
{
    /// <summary>
    /// Restores the messages split into FragmentMessages and hands on each whole, verified message
    /// </summary>
    public class FragmentMessageHelper
    {
        public readonly BlockingCollection<FragmentMessage> FragmentMessages = new BlockingCollection<FragmentMessage>();

        private readonly Action<string> log;
        private readonly Action<byte[]> processRawMessage;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Only the restoring thread reads or writes this dictionary, so it has no lock. Each entry
        /// is keyed by the hash of its whole message.
        /// </summary>
        private readonly Dictionary<string, PartialMessage> partialMessages = new Dictionary<string, PartialMessage>();
        private readonly Thread restoringThread;

        /// <summary>
        /// The token source belongs to the caller, so cancelling it from either side ends
        /// restoring. The thread starts here, so fragments can be added as soon as the object
        /// exists.
        /// </summary>
        public FragmentMessageHelper(Action<string> log, Action<byte[]> processRawMessage, ref CancellationTokenSource cancellationTokenSource)
        {
            this.log = log;
            this.processRawMessage = processRawMessage;
            this.cancellationTokenSource = cancellationTokenSource;

            restoringThread = new Thread(Restore) { IsBackground = true, Name = "Restore fragmented messages thread" };
            restoringThread.Start();
        }

        private void Restore()
        {
            try
            {
                // Blocks until a fragment arrives. Cancelling the token throws
                // OperationCanceledException, which is caught below and ends the thread.
                foreach (var fragmentMessage in FragmentMessages.GetConsumingEnumerable(cancellationTokenSource.Token))
                {
                    try
                    {
                        PartialMessage partialMessage;
                        if (partialMessages.TryGetValue(fragmentMessage.Sha256, out partialMessage))
                        {
                            partialMessage.Restore(fragmentMessage);
                        }
                        else
                        {
                            partialMessage = new PartialMessage(fragmentMessage);
                            partialMessages.Add(fragmentMessage.Sha256, partialMessage);
                        }

                        if (!partialMessage.IsRestored)
                        {
                            continue;
                        }

                        // The entry is removed before verification, so a corrupt message is not
                        // kept, and a later fragment with the same hash starts a new one.
                        partialMessages.Remove(fragmentMessage.Sha256);

                        if (!partialMessage.Verify())
                        {
                            log(string.Format("Restored message {0} does not match its hash - dropping it", fragmentMessage.Sha256));
                            continue;
                        }

                        processRawMessage(partialMessage.Data);
                    }
                    catch (Exception error)
                    {
                        // A failure on one fragment, including an exception from
                        // processRawMessage, is logged, and the loop goes on with the next
                        // fragment.
                        log(string.Format("Cannot restore fragment {0}: {1}", fragmentMessage, error.Message));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log("Fragmented messages restoring has been cancelled");
            }
        }

        public void Stop()
        {
            cancellationTokenSource.Cancel();
            // Waits at most one second. The thread is a background thread, so if it is still
            // running it does not keep the process alive.
            restoringThread.Join(1000);
        }
    }
}
