/*
 * Keeps up to 1000 instructions in a bounded blocking queue that callers fill with TryAdd and
 * drain with TryTake, which waits up to a timeout and can be cancelled. When the queue is full,
 * adding drops the oldest entries so the newest instruction is kept.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace RENSAVIA.UsbDevice
{
    public sealed class InstructionQueue : System.IDisposable
    {
        private readonly BlockingCollection<SPORTident.Instruction> _instructions;

        public InstructionQueue()
        {
            _instructions = new BlockingCollection<SPORTident.Instruction>(1000);
        }

        public void Dispose()
        {
            _instructions.Dispose();
        }

        public void Clear()
        {
            while (_instructions.TryTake(out _))
            {
            }
        }

        public bool TryTake(out SPORTident.Instruction instruction, int millisecondsTimeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _instructions.TryTake(out instruction, millisecondsTimeout, cancellationToken);
        }

        public void TryAdd(SPORTident.Instruction instruction)
        {
            while (_instructions.TryAdd(instruction) == false)
            {
                // Full: discard the oldest instruction to make room, then the loop retries the
                // add.
                _instructions.TryTake(out _, 1);
            }
        }
    }
}
