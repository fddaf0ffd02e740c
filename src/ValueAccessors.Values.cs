/*
 * Models the values an interpreter's evaluation stack holds as a class hierarchy. StackValue
 * declares every read, write, clone and conversion, and by default forwards each conversion to the
 * widened TypedValue that AsTypedValue() returns. TypedValue answers those conversions from the
 * boxed object GetValue() yields, using Convert. IntValue and the partial classes here override
 * the conversions where casting raw bits differs from a range-checked Convert call. IntValue also
 * holds static Add, Subtract and Negate helpers that apply the overflow and unsigned flags, and
 * the remaining partial classes only add constructors that store their fields.
 */
using System;
using System.Reflection;

public partial class ValueAccessors
{
	/// <summary>
	/// The base of every value the evaluation stack holds. What a subclass does not override is
	/// taken from its widened value, AsTypedValue().
	/// </summary>
	private abstract class StackValue
	{
		public abstract object GetValue();

		public abstract void SetValue(object value);

		public abstract StackValue Clone();

		/// <summary>
		/// A subclass that is not a TypedValue must return one here, since every virtual below that
		/// it does not override calls through it; TypedValue returns this, which ends the chain.
		/// </summary>
		public abstract TypedValue AsTypedValue();

		public virtual Type GetValueType()
		{
			return AsTypedValue().GetValueType();
		}

		public virtual TypeCode GetTypeCode()
		{
			return AsTypedValue().GetTypeCode();
		}

		public virtual bool IsAccessor()
		{
			return false;
		}

		public virtual bool ToBoolean()
		{
			return AsTypedValue().ToBoolean();
		}

		public virtual char ToChar()
		{
			return AsTypedValue().ToChar();
		}

		public virtual sbyte ToSByte()
		{
			return AsTypedValue().ToSByte();
		}

		public virtual byte ToByte()
		{
			return AsTypedValue().ToByte();
		}

		public virtual short ToInt16()
		{
			return AsTypedValue().ToInt16();
		}

		public virtual ushort ToUInt16()
		{
			return AsTypedValue().ToUInt16();
		}

		public virtual int ToInt32()
		{
			return AsTypedValue().ToInt32();
		}

		public virtual uint ToUInt32()
		{
			return AsTypedValue().ToUInt32();
		}

		public virtual long ToInt64()
		{
			return AsTypedValue().ToInt64();
		}

		public virtual ulong ToUInt64()
		{
			return AsTypedValue().ToUInt64();
		}

		public virtual float ToSingle()
		{
			return AsTypedValue().ToSingle();
		}

		public virtual double ToDouble()
		{
			return AsTypedValue().ToDouble();
		}

		public virtual IntPtr ToIntPtr()
		{
			return AsTypedValue().ToIntPtr();
		}

		public virtual UIntPtr ToUIntPtr()
		{
			return AsTypedValue().ToUIntPtr();
		}

		public virtual unsafe void* ToPointer()
		{
			return AsTypedValue().ToPointer();
		}

		public virtual object ChangeType(Type type, bool unsigned)
		{
			return AsTypedValue().ChangeType(type, unsigned);
		}

		public virtual StackValue AsUnsigned()
		{
			return AsTypedValue().AsUnsigned();
		}

		public virtual IntPtr GetIntPtr()
		{
			return AsTypedValue().GetIntPtr();
		}

		public virtual UIntPtr GetUIntPtr()
		{
			return AsTypedValue().GetUIntPtr();
		}

		public virtual IntPtr AsIntPtr()
		{
			return AsTypedValue().AsIntPtr();
		}

		public virtual UIntPtr AsUIntPtr()
		{
			return AsTypedValue().AsUIntPtr();
		}

		/// <summary>
		/// Writes value into the field on the object GetValue() returns; FieldInfo.SetValue throws
		/// TargetException when that object is null and the field is an instance field.
		/// </summary>
		public virtual void SetField(FieldInfo field, object value)
		{
			field.SetValue(GetValue(), value);
		}

		public override string ToString()
		{
			return Convert.ToString(GetValue());
		}
	}

	/// <summary>
	/// A value that is already in its widened form; its type and conversions come from GetValue().
	/// </summary>
	private abstract class TypedValue : StackValue
	{
		public override TypedValue AsTypedValue()
		{
			return this;
		}

		public override Type GetValueType()
		{
			// A null value has no runtime type, so it reports object, and GetTypeCode then yields
			// TypeCode.Object for it.
			object value = GetValue();
			return value == null ? typeof(object) : value.GetType();
		}

		public override TypeCode GetTypeCode()
		{
			return Type.GetTypeCode(GetValueType());
		}

		/// <summary>
		/// Conversions go through Convert, which range-checks: an int 300 passed to ToByte throws
		/// OverflowException, unlike the truncating casts in IntValue.
		/// </summary>
		public override bool ToBoolean()
		{
			return Convert.ToBoolean(GetValue());
		}

		public override char ToChar()
		{
			return Convert.ToChar(GetValue());
		}

		public override sbyte ToSByte()
		{
			return Convert.ToSByte(GetValue());
		}

		public override byte ToByte()
		{
			return Convert.ToByte(GetValue());
		}

		public override short ToInt16()
		{
			return Convert.ToInt16(GetValue());
		}

		public override ushort ToUInt16()
		{
			return Convert.ToUInt16(GetValue());
		}

		public override int ToInt32()
		{
			return Convert.ToInt32(GetValue());
		}

		public override uint ToUInt32()
		{
			return Convert.ToUInt32(GetValue());
		}

		public override long ToInt64()
		{
			return Convert.ToInt64(GetValue());
		}

		public override ulong ToUInt64()
		{
			return Convert.ToUInt64(GetValue());
		}

		public override float ToSingle()
		{
			return Convert.ToSingle(GetValue());
		}

		public override double ToDouble()
		{
			return Convert.ToDouble(GetValue());
		}

		public override IntPtr ToIntPtr()
		{
			// Picks the 32- or 64-bit read by process pointer size and calls the virtual ToInt32
			// or ToInt64, so a subclass's override decides whether a too-wide value truncates or
			// throws; a long 0x1_0000_0005 in a 32-bit process becomes 5 through
			// LongValue.ToInt32.
			return new IntPtr(IntPtr.Size == 4 ? ToInt32() : ToInt64());
		}

		public override UIntPtr ToUIntPtr()
		{
			return new UIntPtr(IntPtr.Size == 4 ? ToUInt32() : ToUInt64());
		}

		public override unsafe void* ToPointer()
		{
			return ToIntPtr().ToPointer();
		}

		public override object ChangeType(Type type, bool unsigned)
		{
			return Convert.ChangeType(GetValue(), type);
		}

		/// <summary>
		/// The base form has no unsigned reinterpretation, so the value stays itself; IntValue
		/// replaces this with a bit-for-bit UIntValue.
		/// </summary>
		public override StackValue AsUnsigned()
		{
			return this;
		}

		public override IntPtr GetIntPtr()
		{
			return ToIntPtr();
		}

		public override UIntPtr GetUIntPtr()
		{
			return ToUIntPtr();
		}

		/// <summary>
		/// GetIntPtr and AsIntPtr both reduce to ToIntPtr here, so on a TypedValue all three give
		/// the same pointer.
		/// </summary>
		public override IntPtr AsIntPtr()
		{
			return GetIntPtr();
		}

		public override UIntPtr AsUIntPtr()
		{
			return GetUIntPtr();
		}
	}

	/// <summary>
	/// int类型
	/// </summary>
	private sealed class IntValue : TypedValue
	{
		private int intValue;

		public IntValue(int value)
		{
			intValue = value;
		}

		/// <summary>
		/// Reads both operands through the virtual ToUInt32 or ToInt32, so the result is an
		/// IntValue whatever their kinds. With checkOverflow, int.MaxValue + 1 throws
		/// OverflowException; without it, it wraps to int.MinValue.
		/// </summary>
		public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
		{
			if (unsigned)
			{
				// Unsigned wraparound throws only under the check; the bits are kept as an int.
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				// Example: a = 0xFFFFFFFF (read from -1) and b = 1 throw under the check and give
				// 0 without it.
				return new IntValue(unchecked((int)(checkOverflow ? checked(a + b) : unchecked(a + b))));
			}
			int x = left.ToInt32();
			int y = right.ToInt32();
			return new IntValue(checkOverflow ? checked(x + y) : unchecked(x + y));
		}

		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
		{
			if (unsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				// Unsigned checked subtraction throws whenever b exceeds a, as in 0 - 1; unchecked
				// it gives 0xFFFFFFFF, stored as -1.
				return new IntValue(unchecked((int)(checkOverflow ? checked(a - b) : unchecked(a - b))));
			}
			int x = left.ToInt32();
			int y = right.ToInt32();
			return new IntValue(checkOverflow ? checked(x - y) : unchecked(x - y));
		}

		public static StackValue Negate(StackValue value)
		{
			// Negation is unchecked, so int.MinValue negates to itself; the operand is read
			// through ToInt32, which truncates for the types that override it that way.
			return new IntValue(unchecked(-value.ToInt32()));
		}

		public override object GetValue()
		{
			return intValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt32 rounds a fractional value to the nearest even integer (2.5 becomes
			// 2), returns 0 for null and throws OverflowException outside the int range.
			intValue = Convert.ToInt32(value);
		}

		public override StackValue Clone()
		{
			return new IntValue(intValue);
		}

		public override TypeCode GetTypeCode()
		{
			// Returns Int32 directly instead of boxing through GetValue as TypedValue would.
			return TypeCode.Int32;
		}

		public override StackValue AsUnsigned()
		{
			// The same 32 bits as a UIntValue, so -1 becomes uint.MaxValue.
			return new UIntValue(unchecked((uint)intValue));
		}

		public override bool ToBoolean()
		{
			return intValue != 0;
		}

		public override char ToChar()
		{
			// These casts sit outside a checked context, so they keep the low bits instead of
			// throwing as Convert would: 300 gives 44 for ToByte and -1 gives 255.
			return (char)intValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)intValue;
		}

		public override byte ToByte()
		{
			return (byte)intValue;
		}

		public override short ToInt16()
		{
			return (short)intValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)intValue;
		}

		public override int ToInt32()
		{
			return intValue;
		}

		public override uint ToUInt32()
		{
			return (uint)intValue;
		}

		public override long ToInt64()
		{
			return intValue;
		}

		public override ulong ToUInt64()
		{
			// Sign-extends before reinterpreting, so -1 becomes ulong.MaxValue, not uint.MaxValue.
			return (ulong)intValue;
		}

		public override float ToSingle()
		{
			// Exact only up to 2^24 in magnitude; 16777217 rounds to 16777216.
			return intValue;
		}

		public override double ToDouble()
		{
			return intValue;
		}
	}

	private sealed partial class LongValue
	{
		private long longValue;

		public LongValue(long value)
		{
			longValue = value;
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		public static StackValue Negate(StackValue value)
		{
			// Unchecked like IntValue.Negate, so long.MinValue negates to itself.
			return new LongValue(unchecked(-value.ToInt64()));
		}

		public override int ToInt32()
		{
			// Keeps the low 32 bits: 0x1_0000_0005 gives 5 and 0xFFFFFFFF gives -1.
			return (int)longValue;
		}

		public override ulong ToUInt64()
		{
			// Reinterprets the bits, so -1 becomes ulong.MaxValue.
			return (ulong)longValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)longValue;
		}
	}

	private sealed partial class ULongValue
	{
		public ULongValue(ulong value)
		{
			ulongValue = value;
		}

		public override float ToSingle()
		{
			// The implicit ulong-to-float conversion rounds above 2^24, so ulong.MaxValue gives
			// 18446744073709551615f, which is 2^64.
			return ulongValue;
		}

		public override double ToDouble()
		{
			return ulongValue;
		}
	}

	private sealed partial class StringValue
	{
		public StringValue(string value)
		{
			stringValue = value;
		}
	}

	private sealed partial class CharValue
	{
		public CharValue(char value)
		{
			charValue = value;
		}
	}

	private sealed partial class SByteValue
	{
		public SByteValue(sbyte value)
		{
			sbyteValue = value;
		}
	}

	private sealed partial class StructValue
	{
		public StructValue(object value)
		{
			target = value;
		}
	}

	private sealed partial class ByRefAccessor
	{
		public ByRefAccessor(StackValue inner)
		{
			this.inner = inner;
		}
	}

	private sealed partial class DualValue
	{
		/// <summary>
		/// The parameters come in the order second, first, so the argument passed first is stored
		/// in second.
		/// </summary>
		public DualValue(StackValue second, StackValue first)
		{
			this.second = second;
			this.first = first;
		}
	}

	private sealed partial class FieldAccessor
	{
		public FieldAccessor(FieldInfo fieldInfo, StackValue owner)
		{
			this.fieldInfo = fieldInfo;
			this.owner = owner;
		}
	}

	private sealed partial class ArrayElementAccessor
	{
		public ArrayElementAccessor(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}
	}

	private sealed partial class MethodValue
	{
		public MethodValue(MethodBase method)
		{
			this.method = method;
		}
	}

	private sealed partial class IntPtrValue
	{
		public IntPtrValue(IntPtr value)
		{
			// Stores through SetValue, so a new value takes the same path as a later assignment;
			// UIntPtrValue and EnumValue construct the same way.
			SetValue(value);
		}
	}

	private sealed partial class UIntPtrValue
	{
		public UIntPtrValue(UIntPtr value)
		{
			SetValue(value);
		}
	}

	private sealed partial class EnumValue
	{
		public EnumValue(Enum value)
		{
			SetValue(value);
		}
	}

	private sealed partial class MemoryValue
	{
		public MemoryValue(IntPtr pointer, Type type)
		{
			this.pointer = pointer;
			this.type = type;
		}
	}
}
