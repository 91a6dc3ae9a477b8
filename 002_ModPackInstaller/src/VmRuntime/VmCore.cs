namespace VmRuntime
{
    internal static class VmCore
    {
        /// <summary>Kind of a VM value; 0 means unset.</summary>
        internal enum VmValueKind { None, I4, I8, R4, R8, String, Ref }
    }
}
