/*
 * Implements arithmetic, comparison, bitwise and conversion operations for 64-bit integer and
 * single-precision float stack values, plus a few narrowing conversions for double values. Each
 * static binary operation reads both operands through the StackValue conversion methods (ToInt64,
 * ToUInt64 or ToSingle), so an operand may be any StackValue subclass, and wraps the result in a
 * new value object rather than mutating either input. The unsigned flag makes integer operations
 * reinterpret the operand bits as ulong and makes float operations route each operand through its
 * AsUnsigned conversion first. Both comparisons return an IntValue holding 1 for equal, 2 for less
 * and 64 for greater.
 */
using System;

public partial class ValueAccessors
{
    private sealed partial class LongValue : TypedValue
    {
        /// <summary>
        /// When unsigned is true, overflow is judged on ulong arithmetic, so ulong.MaxValue + 1
        /// throws OverflowException when checkOverflow is set; the ulong result bits are then
        /// stored as a long, so 2^63 is kept as long.MinValue.
        /// </summary>
        public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                // The outer unchecked cast stops a ulong result above long.MaxValue from throwing,
                // so only the inner operation honours checkOverflow.
                result = unchecked((long)(checkOverflow ? checked(a + b) : unchecked(a + b)));
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                // With checkOverflow, long.MaxValue + 1 throws OverflowException; without it, the
                // sum wraps to long.MinValue.
                result = checkOverflow ? checked(a + b) : unchecked(a + b);
            }
            return new LongValue(result);
        }

        public override double ToDouble()
        {
            // Implicit long-to-double conversion, so magnitudes above 2^53 can lose their low
            // digits.
            return longValue;
        }

        public static StackValue OnesComplement(StackValue value)
        {
            // Flips all 64 bits, so 0 becomes -1 and 5 becomes -6.
            return new LongValue(~value.ToInt64());
        }

        /// <summary>
        /// There is no overflow flag here: a zero divisor throws DivideByZeroException in both
        /// branches. In the unsigned branch -1 is read as ulong.MaxValue, so -1 / 2 yields
        /// long.MaxValue.
        /// </summary>
        public static StackValue Divide(StackValue left, StackValue right, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                result = unchecked((long)(a / b));
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                result = a / b;
            }
            return new LongValue(result);
        }

        public override char ToChar()
        {
            // Keeps only the low 16 bits, so 65601 (0x10041) becomes 'A' (0x41).
            return (char)longValue;
        }

        /// <summary>
        /// Follows the same unsigned and overflow pattern as Add; unsigned 2^32 * 2^32 throws when
        /// checked and yields 0 otherwise.
        /// </summary>
        public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                result = unchecked((long)(checkOverflow ? checked(a * b) : unchecked(a * b)));
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                result = checkOverflow ? checked(a * b) : unchecked(a * b);
            }
            return new LongValue(result);
        }

        /// <summary>
        /// In unsigned checked mode 0 - 1 throws, because ulong cannot go below zero; unchecked, it
        /// yields ulong.MaxValue, which is stored as -1.
        /// </summary>
        public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                result = unchecked((long)(checkOverflow ? checked(a - b) : unchecked(a - b)));
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                result = checkOverflow ? checked(a - b) : unchecked(a - b);
            }
            return new LongValue(result);
        }

        public override short ToInt16()
        {
            return (short)longValue;
        }

        public override uint ToUInt32()
        {
            return (uint)longValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)longValue;
        }

        public override long ToInt64()
        {
            return longValue;
        }

        /// <summary>
        /// The flag changes results for negative operands: comparing -1 with 1 gives 2 when signed
        /// but 64 when unsigned, since -1 is then read as ulong.MaxValue. After the equality test,
        /// a &lt;= b can only hold as a &lt; b.
        /// </summary>
        public static StackValue Compare(StackValue left, StackValue right, bool unsigned)
        {
            int result;
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                if (a == b)
                {
                    result = 1;
                }
                else if (a <= b)
                {
                    result = 2;
                }
                else
                {
                    result = 64;
                }
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                if (a == b)
                {
                    result = 1;
                }
                else if (a <= b)
                {
                    result = 2;
                }
                else
                {
                    result = 64;
                }
            }
            return new IntValue(result);
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException. A signed result takes the sign of the
        /// dividend, so -7 % 3 gives -1, while unsigned -7 % 3 works on 2^64 - 7.
        /// </summary>
        public static StackValue Remainder(StackValue left, StackValue right, bool unsigned)
        {
            if (unsigned)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                return new LongValue(unchecked((long)(a % b)));
            }
            long x = left.ToInt64();
            long y = right.ToInt64();
            return new LongValue(x % y);
        }

        public static StackValue BitwiseOr(StackValue left, StackValue right)
        {
            // Bitwise operations have no unsigned variant because the bit pattern is the same
            // either way.
            return new LongValue(left.ToInt64() | right.ToInt64());
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt64 returns 0 for null, rounds fractional numbers to the nearest even
            // integer (2.5 becomes 2) and throws for values that cannot be converted.
            longValue = Convert.ToInt64(value);
        }

        public override StackValue Clone()
        {
            // Returns a separate instance, so a later SetValue on the copy leaves this value
            // unchanged.
            return new LongValue(longValue);
        }

        public static StackValue BitwiseAnd(StackValue left, StackValue right)
        {
            return new LongValue(left.ToInt64() & right.ToInt64());
        }

        public override bool ToBoolean()
        {
            return longValue != 0;
        }

        public static StackValue ShiftLeft(StackValue left, StackValue right)
        {
            long value = left.ToInt64();
            int shift = right.ToInt32();
            // The shift count is masked to 0..63, so a count of 65 shifts by 1 and 64 leaves the
            // value unchanged.
            return new LongValue(value << (shift & 63));
        }

        public override object GetValue()
        {
            return longValue;
        }

        public override StackValue AsUnsigned()
        {
            // Keeps the bit pattern, so -1 becomes ulong.MaxValue; the float operations rely on
            // this when their unsigned flag is set.
            return new ULongValue(unchecked((ulong)longValue));
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // In a 32-bit process the value is cut to its low 32 bits and sign-extended, so
            // 0x1_0000_0001 becomes 1; passing the full long there would make the IntPtr
            // constructor throw for values beyond int range.
            if (IntPtr.Size == 4)
            {
                value = unchecked((int)longValue);
            }
            else
            {
                value = longValue;
            }
            return new IntPtr(value);
        }

        public static StackValue ShiftRight(StackValue left, StackValue right, bool unsigned)
        {
            if (unsigned)
            {
                ulong value = left.ToUInt64();
                int shift = right.ToInt32();
                // Unsigned shifting fills with zeros, so -8 shifted right by 1 becomes a large
                // positive number, while the signed branch below keeps the sign and gives -4.
                return new LongValue(unchecked((long)(value >> (shift & 63))));
            }
            long signedValue = left.ToInt64();
            int count = right.ToInt32();
            return new LongValue(signedValue >> (count & 63));
        }

        public override byte ToByte()
        {
            return (byte)longValue;
        }

        public override float ToSingle()
        {
            // Longs above 2^24 in magnitude may be rounded to the nearest representable float.
            return longValue;
        }
    }

    /// <summary>
    /// A single-precision float; it reports typeof(float) and TypeCode.Single.
    /// </summary>
    private sealed class FloatValue : TypedValue
    {
        /// <summary>
        /// Holds the wrapped value; only SetValue changes it after construction.
        /// </summary>
        private float singleValue;

        public FloatValue(float value)
        {
            singleValue = value;
        }

        public override object GetValue()
        {
            return singleValue;
        }

        public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            // In unsigned mode each operand is first converted by its own AsUnsigned; for a
            // LongValue this makes -1 read as about 1.8e19 instead of -1. The checkOverflow flag has
            // no effect on float arithmetic.
            float a = (unsigned ? left.AsUnsigned() : left).ToSingle();
            float b = (unsigned ? right.AsUnsigned() : right).ToSingle();
            return new FloatValue(a + b);
        }

        public override bool ToBoolean()
        {
            // True for any nonzero value, including NaN.
            return Convert.ToBoolean(singleValue);
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // A 64-bit process casts to long; a 32-bit process casts to int so the value fits the
            // pointer size.
            if (IntPtr.Size != 4)
            {
                value = (long)singleValue;
            }
            else
            {
                value = (int)singleValue;
            }
            return new IntPtr(value);
        }

        public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            float a = (unsigned ? left.AsUnsigned() : left).ToSingle();
            float b = (unsigned ? right.AsUnsigned() : right).ToSingle();
            // As with Add, checkOverflow is ignored; overflowing products become infinity rather
            // than throwing.
            return new FloatValue(a * b);
        }

        public override StackValue Clone()
        {
            return new FloatValue(singleValue);
        }

        public static StackValue Negate(StackValue value)
        {
            // The operand is read through ToSingle, so any StackValue works; negating 0 gives -0.
            return new FloatValue(-value.ToSingle());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)singleValue;
        }

        /// <summary>
        /// All conversions here are checked, so NaN or out-of-range values throw OverflowException.
        /// Types without a case throw ArgumentException.
        /// </summary>
        public override object ChangeType(Type type, bool unsigned)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(checked((long)singleValue));
            }
            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)singleValue));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    if (unsigned)
                    {
                        // The value first goes through uint inside the checked context, so -1f
                        // throws, and 200f passes that step but then throws on the narrowing to
                        // sbyte.
                        return checked((sbyte)(uint)singleValue);
                    }
                    return checked((sbyte)singleValue);
                case TypeCode.Byte:
                    return checked((byte)singleValue);
                case TypeCode.Int16:
                    if (unsigned)
                    {
                        // Same unsigned path as the SByte case, so 40000f converts to uint but
                        // throws when narrowed to short.
                        return checked((short)(uint)singleValue);
                    }
                    return checked((short)singleValue);
                case TypeCode.UInt16:
                    return checked((ushort)singleValue);
                case TypeCode.Int32:
                    return checked((int)singleValue);
                case TypeCode.UInt32:
                    return checked((uint)singleValue);
                case TypeCode.Int64:
                    return checked((long)singleValue);
                case TypeCode.UInt64:
                    return checked((ulong)singleValue);
                default:
                    throw new ArgumentException();
            }
        }

        public static StackValue Compare(StackValue left, StackValue right, bool unsigned)
        {
            // If either operand is NaN, both the equality and greater-than tests fail, so the
            // result is 2, the same code as less.
            float a = (unsigned ? left.AsUnsigned() : left).ToSingle();
            float b = (unsigned ? right.AsUnsigned() : right).ToSingle();
            int result;
            if (a == b)
            {
                result = 1;
            }
            else if (a > b)
            {
                result = 64;
            }
            else
            {
                result = 2;
            }
            return new IntValue(result);
        }

        public override float ToSingle()
        {
            return singleValue;
        }

        public override uint ToUInt32()
        {
            return (uint)singleValue;
        }

        public override Type GetValueType()
        {
            return typeof(float);
        }

        public override char ToChar()
        {
            // Goes through ushort so the float is narrowed to a 16-bit value before becoming a
            // char.
            return (char)(ushort)singleValue;
        }

        public override short ToInt16()
        {
            return (short)singleValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)singleValue;
        }

        public override double ToDouble()
        {
            return singleValue;
        }

        public override long ToInt64()
        {
            return (long)singleValue;
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            // Mirrors ToIntPtr: casts to ulong in a 64-bit process and to uint in a 32-bit one.
            if (IntPtr.Size != 4)
            {
                value = (ulong)singleValue;
            }
            else
            {
                value = (uint)singleValue;
            }
            return new UIntPtr(value);
        }

        public override ushort ToUInt16()
        {
            return (ushort)singleValue;
        }

        public static StackValue Divide(StackValue left, StackValue right, bool unsigned)
        {
            float a = (unsigned ? left.AsUnsigned() : left).ToSingle();
            float b = (unsigned ? right.AsUnsigned() : right).ToSingle();
            // Float division never throws: 1 / 0 gives positive infinity and 0 / 0 gives NaN.
            return new FloatValue(a / b);
        }

        public override int ToInt32()
        {
            return (int)singleValue;
        }

        public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
        {
            float a = (unsigned ? left.AsUnsigned() : left).ToSingle();
            float b = (unsigned ? right.AsUnsigned() : right).ToSingle();
            return new FloatValue(a - b);
        }

        public override void SetValue(object value)
        {
            // Convert.ToSingle returns 0 for null, parses strings using the current culture and
            // throws for values it cannot convert.
            singleValue = Convert.ToSingle(value);
        }

        public override byte ToByte()
        {
            return (byte)singleValue;
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Single;
        }
    }

    private sealed partial class DoubleValue : TypedValue
    {
        /// <summary>
        /// Holds the wrapped double; the narrowing conversions below truncate toward zero, so 3.9
        /// becomes 3 and -3.9 becomes -3.
        /// </summary>
        private double doubleValue;

        public override short ToInt16()
        {
            return (short)doubleValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)doubleValue;
        }

        public override uint ToUInt32()
        {
            return (uint)doubleValue;
        }

        public override double ToDouble()
        {
            return doubleValue;
        }
    }
}
