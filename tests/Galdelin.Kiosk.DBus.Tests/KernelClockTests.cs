/*
 * Sets the realtime clock to its own current value (clock_gettime, then clock_settime at once), which
 * cancels the notifier's timerfd without moving the clock; no other value is ever set. Needs root.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace Galdelin.Kiosk.DBus.Tests
{
    public class KernelClockTests
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Timespec
        {
            public long Sec;
            public long Nsec;
        }

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int clock_gettime(int clockid, out Timespec tp);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int clock_settime(int clockid, ref Timespec tp);

        /// <summary>
        /// The loop arms its timer on its own thread and re-arms it half a second after each event,
        /// so the clock is set every half second until done holds, for at most ten seconds.
        /// </summary>
        private static bool SetClockUntil(Func<bool> done)
        {
            for (int i = 0; i < 20 && !done(); i++)
            {
                clock_gettime(0, out var now);
                Assert.Equal(0, clock_settime(0, ref now));
                Thread.Sleep(500);
            }
            return done();
        }

        private static int OpenTimerfds() =>
            new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(f => f.LinkTarget == "anon_inode:[timerfd]");

        [Fact]
        public async Task StopReleasesTheTimerfdWithoutAClockSet()
        {
            int before = OpenTimerfds();
            using var host = await TestHost.StartKioskHostAsync((_, _) => { });
            for (int i = 0; i < 50 && OpenTimerfds() == before; i++)
            {
                await Task.Delay(100);
            }

            await host.StopAsync();
            for (int i = 0; i < 20 && OpenTimerfds() > before; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(before, OpenTimerfds());
        }

        [Fact]
        public async Task ClockSetRaisesTimeChanged()
        {
            int count = 0;
            using var host = await TestHost.StartKioskHostAsync((_, _) => Interlocked.Increment(ref count));

            Assert.True(SetClockUntil(() => Volatile.Read(ref count) >= 1));
            await host.StopAsync();
        }

        [Fact]
        public async Task ThrowingSubscriberDoesNotEndTheKernelLoop()
        {
            int count = 0;
            using var host = await TestHost.StartKioskHostAsync((_, _) =>
            {
                Interlocked.Increment(ref count);
                throw new InvalidOperationException("subscriber fault");
            });

            Assert.True(SetClockUntil(() => Volatile.Read(ref count) >= 1));
            Assert.True(SetClockUntil(() => Volatile.Read(ref count) >= 2));
            await host.StopAsync();
        }
    }
}
