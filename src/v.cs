using System;
using System.IO;

/// <summary>
/// Opens the code's hidden string and number tables. The tables are not part of this build, and nothing here decodes them.
/// </summary>
internal static class v
{
    public static Stream eg(Stream source)
    {
        throw new NotSupportedException("The hidden string and number tables are not part of this build.");
    }
}
