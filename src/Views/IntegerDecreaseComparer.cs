using System.Collections.Generic;

namespace LorraRex.Views
{
    /// <summary>
    /// Orders integers from the largest to the smallest (the feedback counts in ReadInfoDialog).
    /// </summary>
    public class IntegerDecreaseComparer : IComparer<int>
    {
        public int Compare(int x, int y)
        {
            return y.CompareTo(x);
        }
    }
}
