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
                // Times are UTC ticks, 10,000,000 per second.
                return DateTime.UtcNow.Ticks;
            }
        }

        internal static float SecondsUntil(long ticks)
        {
            // Past deadlines give 0; e.g. 25,000,000 ticks ahead gives 2.5 seconds.
            return (float)Math.Max(0L, ticks - RoKTime.Now) / 1E+07f;
        }

        internal static long TicksIn(float seconds)
        {
            // Returns an absolute deadline, not a span.
            return RoKTime.Now + (long)(seconds * 1E+07f);
        }

        internal static string Minutes(double seconds)
        {
            // Rounds up to whole minutes: 61 seconds shows as "2", negatives as "0".
            return Math.Ceiling(Math.Max(0.0, seconds) / 60.0).ToString("0");
        }
    }
}
