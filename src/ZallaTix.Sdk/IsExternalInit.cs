namespace System.Runtime.CompilerServices
{
    // net48 lacks this type, which init accessors and records need.
    internal static class IsExternalInit
    {
    }
}
