using System;
using System.Threading.Tasks;

namespace Player
{
    /// <summary>
    /// Reports fake progress for tests and ignores the native engine apart from the handle the base
    /// constructor still creates.
    /// </summary>
    public class EngineMock : EngineBase
    {
        private EngineState _state = EngineState.STOPPED;
        // Each fresh Start and each Stop begins a new run; a ticker whose run is no longer the
        // current one ends without reporting.
        private volatile int _run;

        public override bool Start()
        {
            // A paused mock resumes its own ticker; starting another beside it would report
            // twice and finish twice.
            if (GetState() == EngineState.PAUSED)
            {
                _state = EngineState.STARTED;
                return true;
            }
            var run = ++_run;
            // RunSynchronously only runs the delegate until its first await, so Start returns
            // almost immediately and the ticks continue on later continuations.
            var t = new Task(async () =>
            {
                for (UInt64 i = 0; i <= 100; i++)
                {
                    if (GetState() == EngineState.PAUSED)
                    {
                        await Task.Delay(10);
                        // Decrementing cancels out the loop increment, so a paused tick repeats
                        // every 10 ms without advancing.
                        i--;
                    }
                    else
                    {
                        await Task.Delay(10);
                        if (run != _run)
                        {
                            return;
                        }
                        // Reports progress 0 through 100 out of 100; it throws if no handler has
                        // been assigned.
                        OnMediaProgressed(i, 100);
                        Console.WriteLine("Tick {0}", i);
                    }
                }

                OnMediaFinished();
            });
            t.RunSynchronously();
            return true;
        }

        public override void Pause()
        {
            _state = EngineState.PAUSED;
        }

        public override void Stop()
        {
            _run++;
            _state = EngineState.STOPPED;
        }

        public override EngineState GetState()
        {
            return _state;
        }

        public override bool CanEncode()
        {
            return true;
        }
    }
}
