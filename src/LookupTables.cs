internal partial class LookupTables
{
    /// <summary>
    /// Each field is static and has no initializer, so it is null until assigned, and all callers
    /// share the same array.
    /// </summary>
    internal static int[] SignedTableOne;
    internal static uint[] UnsignedTableOne;
    internal static uint[] UnsignedTableTwo;
    /// <summary>
    /// Only this table and SignedTableOne hold int, so they alone can store negative values.
    /// </summary>
    internal static int[] SignedTableTwo;
    internal static uint[] UnsignedTableThree;
    internal static uint[] UnsignedTableFour;
    internal static uint[] UnsignedTableFive;
    internal static uint[] UnsignedTableSix;
    internal static uint[] UnsignedTableSeven;
    internal static uint[] UnsignedTableEight;
    internal static uint[] UnsignedTableNine;
    internal static uint[] UnsignedTableTen;
}
