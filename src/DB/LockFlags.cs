/*
 * Declares one internal enum whose only member, LatestANDNotRemoved, is 0.
 */
namespace LorraRex.DB
{
    internal enum LockFlags
    {
        LatestANDNotRemoved = 0
    }
}
