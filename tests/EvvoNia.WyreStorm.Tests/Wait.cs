/*
 * Polls a condition every 20 ms and fails the test with the given description once ten seconds
 * pass without it holding.
 */
using System;
using System.Threading;
using Xunit;

namespace EvvoNia.WyreStorm.Tests
{
    internal static class Wait
    {
        public static void Until(Func<bool> condition, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}
