namespace Com.Absolute.PS.CustomInstaller
{
    /// <summary>
    /// Numbers mirror RegistryValueKind because WriteToRegistryKey casts to it directly; None is
    /// -1, and 5, 6, 8, 9 and 10 have no member.
    /// </summary>
    public enum RegistryType
    {
        None = -1,
        //
        // Summary:
        //     An unknown value type.
        Unknown = 0,
        //
        // Summary:
        //     A null-terminated string. It is either a Unicode or an ANSI string, depending on
        //     whether you use the Unicode or ANSI functions.
        String = 1,
        //
        // Summary:
        //     A null-terminated string that contains unexpanded references to environment variables.
        //     It is either a Unicode or ANSI string, depending on whether you use the Unicode
        //     or ANSI functions.
        ExpandString = 2,
        //
        // Summary:
        //     Binary data.
        Binary = 3,
        //
        // Summary:
        //     A 32-bit number.
        DWord = 4,
        //
        // Summary:
        //     A null-terminated string array.
        MultiString = 7,
        //
        // Summary:
        //     A 64-bit number.
        QWord = 11
    }
}
