using WelsaLin;

namespace LorraRex.DB
{
    /// <summary>
    /// Reads a native store value (as DBManager.GetLongValue does).
    /// </summary>
    internal static class DBUtility
    {
        public static long GetLongValue(Value value)
        {
            switch (value)
            {
                case Value.Integer integer:
                    return integer.value;
                case Value.Real real:
                    // A real is truncated toward zero, so 2.9 gives 2 and -2.9 gives -2.
                    return (long)real.value;
                case Value.Text text:
                    // Text that does not parse gives 0, as do a null value and any other kind.
                    long.TryParse(text.value, out long parsed);
                    return parsed;
                default:
                    return 0;
            }
        }
    }
}
