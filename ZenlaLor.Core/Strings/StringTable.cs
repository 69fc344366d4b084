/*
 * Gives other code a set of string values that it reaches only through static accessor methods. A
 * value is told apart by the accessor that produced it, because callers compare or store the
 * returned string rather than a literal of their own. No accessor takes arguments or reads state,
 * so calls may come from any thread and in any order.
 */
namespace App.Localization;

// One of the code's own string tables. Its data is hidden and is not in these sources: each
// accessor returns its own name, so writers and readers of one value still meet (DESIGN.md).
public static class StringTable
{
    /// <summary>
    /// nameof fixes each value at compile time, so a result is never null or empty. Two different
    /// accessors never return equal strings, even under a case-insensitive comparison, because
    /// their names differ in the digits.
    /// </summary>
    public static string StringAt15() => nameof(StringAt15);
    public static string StringAt23() => nameof(StringAt23);
    public static string StringAt24() => nameof(StringAt24);
    public static string StringAt25() => nameof(StringAt25);
    public static string StringAt26() => nameof(StringAt26);
    public static string StringAt27() => nameof(StringAt27);
    public static string StringAt28() => nameof(StringAt28);
    public static string StringAt29() => nameof(StringAt29);
    public static string StringAt30() => nameof(StringAt30);
    public static string StringAt31() => nameof(StringAt31);
    public static string StringAt32() => nameof(StringAt32);
    public static string StringAt33() => nameof(StringAt33);
    /// <summary>
    /// The numbering skips values. Nothing in this class depends on the numbers being contiguous,
    /// so adding an accessor needs no other change here.
    /// </summary>
    public static string StringAt53() => nameof(StringAt53);
    public static string StringAt77() => nameof(StringAt77);
    public static string StringAt78() => nameof(StringAt78);
    public static string StringAt79() => nameof(StringAt79);
    public static string StringAt80() => nameof(StringAt80);
    public static string StringAt81() => nameof(StringAt81);
    public static string StringAt82() => nameof(StringAt82);
    public static string StringAt83() => nameof(StringAt83);
    public static string StringAt84() => nameof(StringAt84);
    public static string StringAt85() => nameof(StringAt85);
    public static string StringAt86() => nameof(StringAt86);
    public static string StringAt87() => nameof(StringAt87);
    public static string StringAt88() => nameof(StringAt88);
    public static string StringAt89() => nameof(StringAt89);
    public static string StringAt90() => nameof(StringAt90);
    public static string StringAt91() => nameof(StringAt91);
    public static string StringAt92() => nameof(StringAt92);
    public static string StringAt93() => nameof(StringAt93);
    public static string StringAt94() => nameof(StringAt94);
    public static string StringAt95() => nameof(StringAt95);
    public static string StringAt96() => nameof(StringAt96);
    public static string StringAt97() => nameof(StringAt97);
    public static string StringAt98() => nameof(StringAt98);
    public static string StringAt99() => nameof(StringAt99);
    /// <summary>
    /// Renaming an accessor changes the string it returns. Any value recorded earlier under the old
    /// name would then no longer compare equal to the new result, so keep names stable once values
    /// are in use.
    /// </summary>
    public static string StringAt100() => nameof(StringAt100);
    public static string StringAt101() => nameof(StringAt101);
    public static string StringAt102() => nameof(StringAt102);
    public static string StringAt103() => nameof(StringAt103);
    public static string StringAt104() => nameof(StringAt104);
    public static string StringAt105() => nameof(StringAt105);
    public static string StringAt106() => nameof(StringAt106);
    public static string StringAt107() => nameof(StringAt107);
    public static string StringAt108() => nameof(StringAt108);
}
