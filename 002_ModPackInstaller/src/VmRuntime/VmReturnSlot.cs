/*
 * Carries one VM return value as a Kind tag plus separate typed payload fields, where only the
 * field matching Kind is meaningful. The From* factories set the tag and exactly one payload. The
 * To* readers check the tag first. A slot whose Kind is still the enum's default, as in
 * default(VmReturnSlot), reads as zero, false or null. Any other mismatch throws
 * InvalidOperationException with code VM0005.
 */
namespace VmRuntime
{
    /// <summary>Typed VM return slot: no Value union fields overlapping object refs.</summary>
    internal struct VmReturnSlot
    {
        /// <summary>
        /// Selects which payload field is meaningful; the enum's default value marks an empty slot,
        /// which each reader maps to its type's zero value instead of throwing.
        /// </summary>
        internal VmCore.VmValueKind Kind;

        internal int Int32Value;

        internal long Int64Value;

        internal float SingleValue;

        internal double DoubleValue;

        /// <summary>
        /// Shared by the String and Ref kinds, so readers must check Kind before treating it as a
        /// string.
        /// </summary>
        internal object? ObjectValue;

        internal static VmReturnSlot FromInt32(int a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.I4,
                Int32Value = a
            };
        }

        internal static VmReturnSlot FromInt64(long a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.I8,
                Int64Value = a
            };
        }

        /// <summary>
        /// Traced cases: empty slot gives null; String or Ref with a null object gives null; String
        /// holding a string returns it; a Ref holding any non-null object, even a string, and every
        /// other kind fall through to the throw.
        /// </summary>
        internal static string? ToNullableString(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return null;
            if (a.Kind == VmCore.VmValueKind.String || a.Kind == VmCore.VmValueKind.Ref)
            {
                if (a.ObjectValue == null)
                    return null;
            }

            if (a.Kind == VmCore.VmValueKind.String)
            {
                if (a.ObjectValue is string sOnly)
                    return sOnly;
            }

            throw new System.InvalidOperationException("VM0005: VM string return type mismatch.");
        }

        /// <summary>
        /// Only an R4 tag is accepted; an R8 or I4 slot throws rather than being converted.
        /// </summary>
        internal static float ToSingle(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return 0f;
            if (a.Kind != VmCore.VmValueKind.R4)
                throw new System.InvalidOperationException("VM0005: VM R4 return type mismatch.");
            return a.SingleValue;
        }

        /// <summary>
        /// Unlike FromString, this accepts null, giving a String-kind slot with a null object that
        /// ToNullableString and ToObject both read back as null.
        /// </summary>
        internal static VmReturnSlot FromNullableString(string? a)
        {
            if (a == null)
            {
                return new VmReturnSlot
                {
                    Kind = VmCore.VmValueKind.String,
                    ObjectValue = null
                };
            }

            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.String,
                ObjectValue = a
            };
        }

        internal static VmReturnSlot FromSingle(float a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.R4,
                SingleValue = a
            };
        }

        /// <summary>
        /// Strict counterpart of FromNullableString: a null argument throws before any slot is
        /// built.
        /// </summary>
        internal static VmReturnSlot FromString(string? a)
        {
            if (a == null)
                throw new System.InvalidOperationException("VM0005: null string payload.");
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.String,
                ObjectValue = a
            };
        }

        /// <summary>
        /// Only I8 is accepted, so a slot built by FromInt32 throws here instead of widening.
        /// </summary>
        internal static long ToInt64(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return 0L;
            if (a.Kind != VmCore.VmValueKind.I8)
                throw new System.InvalidOperationException("VM0005: VM I8 return type mismatch.");
            return a.Int64Value;
        }

        /// <summary>
        /// Reads the I4 payload, so any I4 slot works: FromInt32(2) reads as true, FromInt32(0) as
        /// false.
        /// </summary>
        internal static bool ToBoolean(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return false;
            if (a.Kind != VmCore.VmValueKind.I4)
                throw new System.InvalidOperationException("VM0005: VM Boolean return type mismatch.");
            return a.Int32Value != 0;
        }

        /// <summary>
        /// Tags as Ref even when the argument is a string, so ToNullableString later rejects a
        /// non-null one while ToObject returns it.
        /// </summary>
        internal static VmReturnSlot FromObject(object? a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.Ref,
                ObjectValue = a
            };
        }

        /// <summary>
        /// Encoded as I4 1 or 0, so ToInt32(FromBoolean(true)) returns 1.
        /// </summary>
        internal static VmReturnSlot FromBoolean(bool a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.I4,
                Int32Value = a ? 1 : 0
            };
        }

        internal static VmReturnSlot FromDouble(double a)
        {
            return new VmReturnSlot
            {
                Kind = VmCore.VmValueKind.R8,
                DoubleValue = a
            };
        }

        internal static int ToInt32(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return 0;
            if (a.Kind != VmCore.VmValueKind.I4)
                throw new System.InvalidOperationException("VM0005: VM I4 return type mismatch.");
            return a.Int32Value;
        }

        /// <summary>
        /// Accepts both Ref and String tags, so FromString("x") reads back as "x"; numeric kinds
        /// throw.
        /// </summary>
        internal static object? ToObject(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return null;
            if (a.Kind != VmCore.VmValueKind.Ref && a.Kind != VmCore.VmValueKind.String)
                throw new System.InvalidOperationException("VM0005: VM Ref return type mismatch.");
            return a.ObjectValue;
        }

        /// <summary>
        /// Only R8 is accepted; an R4 slot from FromSingle throws here.
        /// </summary>
        internal static double ToDouble(VmReturnSlot a)
        {
            if (a.Kind == default(VmCore.VmValueKind))
                return 0d;
            if (a.Kind != VmCore.VmValueKind.R8)
                throw new System.InvalidOperationException("VM0005: VM R8 return type mismatch.");
            return a.DoubleValue;
        }
    }
}
