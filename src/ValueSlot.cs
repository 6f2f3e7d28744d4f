/// <summary>
/// Four-byte native value type with sequential layout, whose static pointer-taking Reset has an
/// empty body.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4)]
[Microsoft.VisualC.MiscellaneousBits(65)]
[Microsoft.VisualC.DebugInfoInPDB]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ValueSlot
{
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void Reset(ValueSlot* target)
    {
    }
}
