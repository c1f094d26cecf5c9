/*
 * Each accepted item lands in a buffer and queues one signal for an ActionBlock that runs one
 * signal at a time. Each run drains everything buffered so far and hands it to the action as one
 * array. Completion passes from the buffer to the processor, and the processor's completion is the
 * block's own.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Bradano.RenreRix.Core.Async
{
    /// <summary>
    /// A dataflow target that hands its action every item that has arrived since the action last
    /// started, as one array; one batch runs at a time.
    /// </summary>
    public sealed class BatchedActionBlock<T> : ITargetBlock<T>
    {
        private readonly BufferBlock<T> _buffer = new BufferBlock<T>();
        private readonly ActionBlock<bool> _processor;

        public BatchedActionBlock(Func<T[], Task> action)
        {
            // The signal's value is ignored. If A, B and C arrive while a batch runs, three
            // signals wait: the first drains [A, B, C], and the other two find the buffer empty
            // and call nothing.
            _processor = new ActionBlock<bool>(async _ =>
            {
                if (_buffer.TryReceiveAll(out var items))
                {
                    await action(items.ToArray()).ConfigureAwait(false);
                }
            });
            // The buffer completes only after Complete and once it is empty, so the processor
            // still works through the signals it has queued.
            _buffer.Completion.ContinueWith(_ => _processor.Complete());
        }

        public Task Completion => _processor.Completion;

        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, T messageValue, ISourceBlock<T> source, bool consumeToAccept)
        {
            var status = ((ITargetBlock<T>)_buffer).OfferMessage(messageHeader, messageValue, source, consumeToAccept);
            if (status == DataflowMessageStatus.Accepted)
            {
                // The signal is posted only after the buffer accepts the item, so every buffered
                // item has a signal behind it that will drain it.
                _processor.Post(true);
            }

            return status;
        }

        public void Complete()
        {
            _buffer.Complete();
        }

        public void Fault(Exception exception)
        {
            ((IDataflowBlock)_buffer).Fault(exception);
        }
    }
}
