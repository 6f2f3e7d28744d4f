/// <summary>
/// Native value type whose static CopyFrom passes the target and source pointers straight to
/// Module1.CopyVectorPair.
/// </summary>
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(64)]
internal struct VectorPair
{
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void CopyFrom(VectorPair* target, VectorPair* source)
    {
        Module1.CopyVectorPair(target, source);
    }
}
