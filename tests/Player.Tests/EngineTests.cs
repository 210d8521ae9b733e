/*
 * Tests EngineBase and EngineMock through their events. Exports must report rising progress,
 * finish once and copy the input to the output, a failed write reports one error, and a pause
 * holds the position. Descriptors and the encode check must follow the input and output settings,
 * and the mock must count 0 to 100 once per run. Because events arrive while the test thread is
 * waiting, each test waits on a semaphore released by a finish or an error, with a ten-second
 * limit, and then sleeps briefly to catch a late second release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Player;
using Xunit;

namespace Player.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into its own fresh
        /// folder, which Dispose deletes with its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("player-tests").FullName;
        /// <summary>
        /// This is the longest any test waits for a finish or an error before it fails.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Writes a clip of the given size whose bytes count from 0 to 255 and then wrap, so byte
        /// 300 holds 44. A byte-for-byte comparison then catches shifted or dropped data.
        /// </summary>
        private string Clip(string name, int bytes)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)i).ToArray());
            return path;
        }

        // Configured the way BaseMainVM.ProcessFile configures an export.
        private static EngineBase Exporter(string input, string output, List<ulong> progress, SemaphoreSlim finished, List<uint> errors)
        {
            var engine = new EngineBase { Mode = EngineMode.EXPORTER };
            // Progress is stored as a percentage of the duration, rounded down by integer
            // division: a position of 25000 in a duration of 100000 gives 25.
            engine.OnMediaProgressed += (us, duration) => { lock (progress) progress.Add(us * 100 / duration); };
            engine.OnMediaFinished += () => finished.Release();
            // An error also releases the semaphore, so a test waiting for the end returns on
            // either outcome and then tells the two apart by the error list.
            engine.OnErrorOccurred += code => { errors.Add(code); finished.Release(); };
            engine.InputFilePath = input;
            engine.OutputFilePath = output;
            engine.OutputCodec = Codec.H264;
            engine.StartTimeUs = 0;
            // The stop time is the largest uint, so the export runs on to the end of the clip,
            // which the final progress of 100 confirms.
            engine.StopTimeUs = uint.MaxValue;
            engine.FeatureFlags = 0;
            engine.StabilizationFlags = 7;
            engine.OutputAudio = Audio.STEREO;
            // CanEncode needs a non-zero width and height, as its own test shows with a height of
            // 0.
            engine.OutputWidth = 3840;
            engine.OutputHeight = 1920;
            return engine;
        }

        [Fact]
        public void ExportReportsRisingProgressFinishesOnceAndWritesTheOutput()
        {
            var input = Clip("clip.360", 100_000);
            var output = Path.Combine(_folder, "clip.mp4");
            var progress = new List<ulong>();
            var finished = new SemaphoreSlim(0);
            var errors = new List<uint>();
            var engine = Exporter(input, output, progress, finished, errors);

            Assert.True(engine.CanEncode());
            Assert.True(engine.Start());
            Assert.Equal(EngineState.STARTED, engine.GetState());
            // Waits for a finish or an error; false means neither came within ten seconds.
            Assert.True(finished.Wait(Wait));
            // The wait consumed the one release, so a count of zero after this pause shows that no
            // second finish arrived.
            Thread.Sleep(50);

            Assert.Equal(0, finished.CurrentCount);
            Assert.Empty(errors);
            Assert.True(progress.Count > 2);
            // Sorting must leave the list unchanged, so the percentages never fall; equal values
            // in a row are still allowed.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100ul, progress.Last());
            // With these settings the written output must equal the input byte for byte.
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(output));
            engine.Release();
        }

        [Fact]
        public void CallbackReassignedWhileStartedLeavesTheRegisteredOneAlive()
        {
            var progress = new List<ulong>();
            var finished = new SemaphoreSlim(0);
            var engine = Exporter(Clip("clip.360", 100_000), Path.Combine(_folder, "clip.mp4"), progress, finished, new List<uint>());

            Assert.True(engine.Start());
            // Takes effect at the next Start; until then the native side calls the delegate given to this one.
            engine.OnMediaProgressed = (us, duration) => { };
            // Collecting twice, with the finalizers run in between, gives the replaced delegate
            // every chance to be reclaimed. Progress still reaching 100 then shows that the
            // delegate given at Start is still held and called.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.True(finished.Wait(Wait));
            lock (progress) Assert.Equal(100ul, progress.Last());
            engine.Release();
        }

        [Fact]
        public void ExportThatCannotWriteItsOutputReportsAnErrorInsteadOfFinishing()
        {
            var finished = new SemaphoreSlim(0);
            var errors = new List<uint>();
            // The output names a folder, so the copy cannot open it for writing.
            var engine = Exporter(Clip("clip.360", 1000), _folder, new List<ulong>(), finished, errors);

            Assert.True(engine.Start());
            Assert.True(finished.Wait(Wait));
            // There must be exactly one error, with a non-zero code. The wait above returned
            // because the error handler releases the same semaphore.
            Assert.Single(errors);
            Assert.NotEqual(0u, errors[0]);
            engine.Release();
        }

        [Fact]
        public void StartFailsAndStaysStoppedWhenTheInputCannotBeOpenedOrNoOutputIsSet()
        {
            // A PLAYER whose input file does not exist fails to start and stays STOPPED.
            var missing = new EngineBase { Mode = EngineMode.PLAYER, InputFilePath = Path.Combine(_folder, "missing.360") };
            Assert.False(missing.Start());
            Assert.Equal(EngineState.STOPPED, missing.GetState());

            // An EXPORTER with a real input but no OutputFilePath fails in the same way.
            var noOutput = new EngineBase { Mode = EngineMode.EXPORTER, InputFilePath = Clip("clip.360", 10) };
            Assert.False(noOutput.Start());
            Assert.Equal(EngineState.STOPPED, noOutput.GetState());
        }

        [Fact]
        public void PauseHoldsThePositionAndStartResumesFromIt()
        {
            var positions = new List<ulong>();
            var finished = new SemaphoreSlim(0);
            // The stop time is the largest uint, so playback runs to the end of the clip and
            // raises the finish.
            var engine = new EngineBase { Mode = EngineMode.PLAYER, InputFilePath = Clip("clip.mov", 200_000), StopTimeUs = uint.MaxValue };
            engine.OnMediaProgressed += (us, duration) => { lock (positions) positions.Add(us); };
            engine.OnMediaFinished += () => finished.Release();

            Assert.True(engine.Start());
            engine.Pause();
            Assert.Equal(EngineState.PAUSED, engine.GetState());
            Thread.Sleep(100);
            // The count is read once after the pause has had time to settle, then again 100 ms
            // later. Equal counts show that no progress is reported while paused.
            int held;
            lock (positions) held = positions.Count;
            Thread.Sleep(100);
            Assert.Equal(held, positions.Count);

            Assert.True(engine.Start());
            Assert.Equal(EngineState.STARTED, engine.GetState());
            Assert.True(finished.Wait(Wait));
            // Resumed, not restarted: the positions only rise, and the start is reported once.
            Assert.Equal(positions.OrderBy(p => p), positions);
            Assert.Single(positions, 0ul);
            engine.Release();
        }

        [Fact]
        public void SeekFailsPastTheDuration()
        {
            var engine = new EngineBase { InputFilePath = Clip("clip.360", 1000) };
            // Seek accepts a position equal to the duration and refuses one past it; for this
            // 1000-byte clip the test expects the limit at 1000.
            Assert.True(engine.Seek(1000));
            Assert.False(engine.Seek(1001));
        }

        [Fact]
        public void InputDescriptorCopiesTheNativeValues()
        {
            var engine = new EngineBase { InputFilePath = Clip("clip.INSV", 12345) };
            var supported = engine.GetInputDescriptor();
            // Size and duration both equal the byte count, and capability 0x3 sets both the import
            // bit and the decode bit.
            Assert.Equal(12345ul, supported.Size);
            Assert.Equal(12345ul, supported.DurationUs);
            Assert.Equal(30000u, supported.FramerateNumerator);
            Assert.Equal(1001u, supported.FramerateDenominator);
            Assert.Equal(0x3u, supported.Capabalities);

            // A missing file gives a descriptor of zeros rather than an exception.
            engine.InputFilePath = Path.Combine(_folder, "missing.mp4");
            var missing = engine.GetInputDescriptor();
            Assert.Equal(0ul, missing.Size);
            Assert.Equal(0u, missing.Capabalities);
        }

        [Fact]
        public void CanEncodeNeedsAnExistingFolderAndAResolution()
        {
            // The folder "absent" is never created, so the output's folder does not exist and the
            // check fails.
            var engine = new EngineBase { OutputFilePath = Path.Combine(_folder, "absent", "out.mp4"), OutputWidth = 3840, OutputHeight = 1920 };
            Assert.False(engine.CanEncode());

            engine.OutputFilePath = Path.Combine(_folder, "out.mp4");
            Assert.True(engine.CanEncode());

            // A zero height fails the check even when the folder exists.
            engine.OutputHeight = 0;
            Assert.False(engine.CanEncode());
        }

        [Fact]
        public void ReleaseTwiceIsHarmless()
        {
            var engine = new EngineBase { Mode = EngineMode.PLAYER, InputFilePath = Clip("clip.360", 100_000) };
            Assert.True(engine.Start());
            engine.Release();
            Assert.Equal(EngineState.STOPPED, engine.GetState());
            // A second Release on an engine already released and stopped must not throw.
            engine.Release();
        }

        // Wired the way BaseMainVM.ProcessFile wires the export engine, which the test mode binds to the mock.
        private static EngineMock Mock(List<ulong> ticks, SemaphoreSlim finished)
        {
            var mock = new EngineMock();
            // The index and total give whole percentages, and the tests expect each value from 0
            // to 100 exactly once per run.
            mock.OnMediaProgressed += (i, total) => { lock (ticks) ticks.Add(i * 100 / total); };
            mock.OnMediaFinished += () => finished.Release();
            return mock;
        }

        [Fact]
        public void MockReportsZeroToHundredAndFinishesOnceAcrossAPause()
        {
            var ticks = new List<ulong>();
            var finished = new SemaphoreSlim(0);
            var mock = Mock(ticks, finished);

            Assert.True(mock.Start());
            Thread.Sleep(100);
            mock.Pause();
            Assert.Equal(EngineState.PAUSED, mock.GetState());
            // Start from PAUSED resumes rather than restarting, so the ticks below contain no
            // repeats.
            Assert.True(mock.Start());
            Assert.Equal(EngineState.STARTED, mock.GetState());

            Assert.True(finished.Wait(Wait));
            // The longer sleep lets a late tick or a second finish arrive before the counts are
            // checked.
            Thread.Sleep(200);
            Assert.Equal(0, finished.CurrentCount);
            // All 101 percentages from 0 to 100 must appear in order, with none missing or
            // repeated across the pause.
            Assert.Equal(Enumerable.Range(0, 101).Select(i => (ulong)i), ticks);
            mock.Release();
        }

        [Fact]
        public void MockStoppedAndStartedAgainFinishesOnceAndReportsNothingAfterRelease()
        {
            var ticks = new List<ulong>();
            var finished = new SemaphoreSlim(0);
            var mock = Mock(ticks, finished);

            // BaseMainVM.ProcessFile stops and starts the export engine at once for each file.
            Assert.True(mock.Start());
            Thread.Sleep(100);
            // Unlike Pause, Stop ends the run, so the next Start counts again from 0. The ticks
            // recorded before Stop are skipped by their count.
            mock.Stop();
            int first;
            lock (ticks) first = ticks.Count;
            Assert.True(mock.Start());
            Assert.True(finished.Wait(Wait));
            Thread.Sleep(200);
            Assert.Equal(0, finished.CurrentCount);
            Assert.Equal(Enumerable.Range(0, 101).Select(i => (ulong)i), ticks.Skip(first));

            // A third run is released part-way through: afterwards the tick count stays the same
            // and no finish is signalled.
            Assert.True(mock.Start());
            Thread.Sleep(100);
            mock.Release();
            Thread.Sleep(50);
            int released;
            lock (ticks) released = ticks.Count;
            Thread.Sleep(200);
            Assert.Equal(released, ticks.Count);
            Assert.Equal(0, finished.CurrentCount);
        }
    }
}
