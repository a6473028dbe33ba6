/*
 * Shared test helpers: a distinct loopback address per test and a polling wait that fails the test
 * on timeout.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Wait
    {
        /// <summary>
        /// Starting at 1 makes the first address 127.0.0.2.
        /// </summary>
        private static int _lastAddress = 1;

        // Each test's unit listens on a loopback address of its own.
        public static string NextAddress()
        {
            return "127.0.0." + Interlocked.Increment(ref _lastAddress);
        }

        public static void Until(Func<bool> condition)
        {
            // Up to 300 polls of 20 ms, about six seconds.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            // Checked once more, so a timeout fails the test instead of returning silently.
            Assert.True(condition());
        }
    }
}
