/*
 * Converts between UTC tick timestamps, remaining seconds and whole minutes for display.
 */
using System;
using UnityEngine;

namespace ReignOfKings
{
    internal static class RoKTime
    {
        internal static long Now
        {
            get
            {
                return DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Times in the past give 0; 25,000,000 ticks ahead gives 2.5 seconds.
        /// </summary>
        internal static float SecondsUntil(long ticks)
        {
            return Math.Max(0L, ticks - Now) / (float)TimeSpan.TicksPerSecond;
        }

        internal static long TicksIn(float seconds)
        {
            return Now + (long)(seconds * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Rounds up: 61 seconds gives "2", 60 gives "1", negative gives "0".
        /// </summary>
        internal static string Minutes(double seconds)
        {
            return Math.Ceiling(Math.Max(0.0, seconds) / 60.0).ToString("0");
        }
    }
}
