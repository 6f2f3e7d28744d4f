/// <summary>
/// Native C++ value type whose static Assign takes target and source pointers but has an empty
/// body.
/// </summary>
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(64)]
internal struct ColorBlock
{
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void Assign(ColorBlock* target, ColorBlock* source)
    {
    }
}
