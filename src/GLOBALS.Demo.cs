/*
 * Process-wide mutable flags: DEMO starts true, NEAR_END_LICENS false and RemDays zero.
 */
using System;

namespace ZenvoZa
{
    public static partial class GLOBALS
    {
        public static bool DEMO = true;

        public static bool NEAR_END_LICENS = false;

        public static int RemDays = 0;
    }
}
