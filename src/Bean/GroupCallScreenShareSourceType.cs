/*
 * Distinguishes sharing a whole screen (0) from a single window (1) in group calls.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace LorraRex.Bean
{
    public enum GroupCallScreenShareSourceType
    {
        Screen = 0,
        Window = 1,
    }
}
