using System;
using System.Reflection;

/// <summary>
/// 值类型访问集合
/// </summary>
public partial class ValueAccessors
{
	/// <summary>
	/// 双精度数值类型
	/// </summary>
	private sealed partial class DoubleValue : TypedValue
	{
		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public DoubleValue(double value)
		{
			doubleValue = value;
		}

		public override ulong ToUInt64()
		{
			// The cast is unchecked and truncates toward zero, e.g. 3.9 becomes 3; NaN, negative
			// or out-of-range doubles give an unspecified result rather than an exception.
			return (ulong)doubleValue;
		}

		/// <summary>
		/// 两个值相减
		/// </summary>
		/// <param name="left">左操作值</param>
		/// <param name="right">右操作值</param>
		/// <param name="checkOverflow">是否检查溢出</param>
		/// <param name="unsigned">是否按无符号数读取操作数</param>
		/// <returns>两值相减后的结果</returns>
		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
		{
			// Each operand is either read as-is or first reinterpreted by AsUnsigned, then
			// converted to double; floating-point subtraction never throws, and results beyond
			// double range become infinity.
			double leftValue = (unsigned ? left.AsUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.AsUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue - rightValue);
		}

		public override UIntPtr ToUIntPtr()
		{
			// On a 32-bit process the value is first cut to uint, because the UIntPtr(ulong)
			// constructor throws OverflowException there for anything above uint range; e.g. 5.7
			// becomes 5 on either platform.
			ulong value = IntPtr.Size == 4 ? (uint)doubleValue : (ulong)doubleValue;
			return new UIntPtr(value);
		}

		public override ushort ToUInt16()
		{
			// Truncates toward zero and keeps only 16 bits, so fractional parts are dropped.
			return (ushort)doubleValue;
		}

		public override long ToInt64()
		{
			return (long)doubleValue;
		}

		/// <summary>
		/// 两个值相乘
		/// </summary>
		/// <param name="left">左操作值</param>
		/// <param name="right">右操作值</param>
		/// <param name="checkOverflow">是否检查溢出</param>
		/// <param name="unsigned">是否按无符号数读取操作数</param>
		/// <returns>两值相乘后的结果</returns>
		public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
		{
			// Same operand handling as Subtract; overflow shows up as infinity, not as an
			// exception.
			double leftValue = (unsigned ? left.AsUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.AsUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue * rightValue);
		}

		public override StackValue Clone()
		{
			return new DoubleValue(doubleValue);
		}

		public override IntPtr ToIntPtr()
		{
			// Narrowing to int on 32-bit avoids the OverflowException the IntPtr(long) constructor
			// throws there for values outside int range.
			long value = IntPtr.Size == 4 ? (int)doubleValue : (long)doubleValue;
			return new IntPtr(value);
		}

		public override int ToInt32()
		{
			return (int)doubleValue;
		}

		public override char ToChar()
		{
			// Going through ushort gives the same 16-bit code unit as ToUInt16, e.g. 65.0 becomes
			// 'A'.
			return (char)(ushort)doubleValue;
		}

		public override void SetValue(object value)
		{
			// This is an unboxing cast, so only a boxed double is accepted; a boxed float or int
			// throws InvalidCastException, unlike the Convert-based SetValue of the other kinds.
			doubleValue = (double)value;
		}

		public override bool ToBoolean()
		{
			// Convert.ToBoolean(double) tests against zero: 0.0 and -0.0 give false, any other
			// value, NaN included, gives true.
			return Convert.ToBoolean(doubleValue);
		}

		/// <summary>
		/// 两个值相除
		/// </summary>
		/// <param name="left">被除数</param>
		/// <param name="right">除数</param>
		/// <param name="unsigned">是否按无符号数读取操作数</param>
		/// <returns>相除后的结果</returns>
		public static StackValue Divide(StackValue left, StackValue right, bool unsigned)
		{
			// IEEE division never throws: 1 divided by 0 gives positive infinity and 0 divided by
			// 0 gives NaN.
			double leftValue = (unsigned ? left.AsUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.AsUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue / rightValue);
		}

		/// <summary>
		/// 两个值相加
		/// </summary>
		/// <param name="left">左操作值</param>
		/// <param name="right">右操作值</param>
		/// <param name="checkOverflow">是否检查溢出</param>
		/// <param name="unsigned">是否按无符号数读取操作数</param>
		/// <returns>相加后的结果</returns>
		public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool unsigned)
		{
			// Same operand handling as the other helpers; no overflow exception is possible.
			double leftValue = (unsigned ? left.AsUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.AsUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue + rightValue);
		}

		public override float ToSingle()
		{
			return (float)doubleValue;
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Double;
		}

		/// <summary>
		/// 一个数的负数
		/// </summary>
		/// <param name="operand">操作数</param>
		/// <returns></returns>
		public static StackValue Negate(StackValue operand)
		{
			return new DoubleValue(-operand.ToDouble());
		}

		/// <summary>
		/// 比较两个值大小,相等为1,左比右大为64,否则为2
		/// </summary>
		/// <param name="left">左操作值</param>
		/// <param name="right">右操作值</param>
		/// <param name="unsigned">是否按无符号数读取操作数</param>
		/// <returns></returns>
		public static StackValue Compare(StackValue left, StackValue right, bool unsigned)
		{
			// Both operands are read the same way as in the arithmetic helpers before comparing.
			double leftValue = (unsigned ? left.AsUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.AsUnsigned() : right).ToDouble();
			int result;
			if (leftValue == rightValue)
			{
				result = 1;
			}
			else
			{
				// 64 means left is greater, 2 covers less-than and also any NaN operand, because
				// both == and > are false for NaN; e.g. 3.0 against 2.0 gives 64, NaN against 1.0
				// gives 2.
				result = leftValue > rightValue ? 64 : 2;
			}
			// The result code is returned as an integer stack value, not as a double.
			return new IntValue(result);
		}

		public override byte ToByte()
		{
			return (byte)doubleValue;
		}

		public override object GetValue()
		{
			return doubleValue;
		}
	}

	/// <summary>
	/// 字符串类型
	/// </summary>
	private sealed partial class StringValue : TypedValue
	{
		/// <summary>
		/// May be null; ToBoolean and SetValue both treat null as a real state.
		/// </summary>
		private string stringValue;

		public override StackValue Clone()
		{
			return new StringValue(stringValue);
		}

		public override object GetValue()
		{
			return stringValue;
		}

		public override bool ToBoolean()
		{
			// True for any non-null string whatever its content, false only for null.
			return stringValue != null;
		}

		public override TypeCode GetTypeCode()
		{
			// Strings report TypeCode.Object, not TypeCode.String.
			return TypeCode.Object;
		}

		public override string ToString()
		{
			return stringValue;
		}

		public override void SetValue(object value)
		{
			// Null stays null; any other object is turned into text by Convert.ToString, e.g. a
			// boxed 42 becomes "42".
			stringValue = value == null ? null : Convert.ToString(value);
		}
	}

	/// <summary>
	/// short类型
	/// </summary>
	private sealed class ShortValue : StackValue
	{
		private short shortValue;

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public ShortValue(short value)
		{
			shortValue = value;
		}

		public override ushort ToUInt16()
		{
			// Reinterprets the bits, e.g. -1 becomes 65535.
			return (ushort)shortValue;
		}

		public override byte ToByte()
		{
			// Keeps the low 8 bits, e.g. 300 becomes 44 and -1 becomes 255.
			return (byte)shortValue;
		}

		public override StackValue Clone()
		{
			return new ShortValue(shortValue);
		}

		public override int ToInt32()
		{
			return shortValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)shortValue;
		}

		public override TypedValue AsTypedValue()
		{
			// Widening through ToInt32 sign-extends, so -1 stays -1 as an IntValue.
			return new IntValue(ToInt32());
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt16 throws OverflowException for input outside short range instead of
			// wrapping.
			shortValue = Convert.ToInt16(value);
		}

		public override uint ToUInt32()
		{
			// Sign-extends then reinterprets, e.g. -1 becomes 4294967295.
			return (uint)shortValue;
		}

		public override short ToInt16()
		{
			return shortValue;
		}

		public override object GetValue()
		{
			return shortValue;
		}
	}

	/// <summary>
	/// ushort类型
	/// </summary>
	private sealed class UShortValue : StackValue
	{
		private ushort ushortValue;

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public UShortValue(ushort value)
		{
			ushortValue = value;
		}

		public override uint ToUInt32()
		{
			return ushortValue;
		}

		public override short ToInt16()
		{
			// Reinterprets the bits, e.g. 65535 becomes -1.
			return (short)ushortValue;
		}

		public override StackValue Clone()
		{
			return new UShortValue(ushortValue);
		}

		public override TypedValue AsTypedValue()
		{
			// Zero-extends, so 65535 stays 65535 as an IntValue.
			return new IntValue(ToInt32());
		}

		public override sbyte ToSByte()
		{
			// Keeps the low byte as signed, e.g. 200 becomes -56.
			return (sbyte)ushortValue;
		}

		public override void SetValue(object value)
		{
			// Negative input or input above 65535 makes Convert.ToUInt16 throw OverflowException.
			ushortValue = Convert.ToUInt16(value);
		}

		public override int ToInt32()
		{
			return ushortValue;
		}

		public override object GetValue()
		{
			return ushortValue;
		}

		public override byte ToByte()
		{
			return (byte)ushortValue;
		}

		public override ushort ToUInt16()
		{
			return ushortValue;
		}
	}

	/// <summary>
	/// boolean类型
	/// </summary>
	private sealed class BoolValue : StackValue
	{
		private bool boolValue;

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="value"></param>
		public BoolValue(bool value)
		{
			boolValue = value;
		}

		public override object GetValue()
		{
			return boolValue;
		}

		public override Type GetValueType()
		{
			// Reports bool explicitly as its value type.
			return typeof(bool);
		}

		public override StackValue Clone()
		{
			return new BoolValue(boolValue);
		}

		public override void SetValue(object value)
		{
			// Numbers convert as non-zero means true; strings must read True or False, ignoring
			// case, or Convert throws FormatException.
			boolValue = Convert.ToBoolean(value);
		}

		public override TypedValue AsTypedValue()
		{
			// Booleans widen to 1 for true and 0 for false through ToInt32.
			return new IntValue(ToInt32());
		}

		public override int ToInt32()
		{
			return boolValue ? 1 : 0;
		}
	}

	/// <summary>
	/// char类型
	/// </summary>
	private sealed partial class CharValue : StackValue
	{
		private char charValue;

		public override sbyte ToSByte()
		{
			// Keeps the low byte of the code unit as signed, e.g. 'A' (65) stays 65 and code unit
			// 200 becomes -56.
			return (sbyte)charValue;
		}

		public override uint ToUInt32()
		{
			return charValue;
		}

		public override object GetValue()
		{
			return charValue;
		}

		public override Type GetValueType()
		{
			return typeof(char);
		}

		public override int ToInt32()
		{
			return charValue;
		}

		public override short ToInt16()
		{
			return (short)charValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToChar accepts a one-character string or a number in 0 to 65535 and throws
			// otherwise.
			charValue = Convert.ToChar(value);
		}

		public override StackValue Clone()
		{
			return new CharValue(charValue);
		}

		public override ushort ToUInt16()
		{
			return charValue;
		}

		public override byte ToByte()
		{
			return (byte)charValue;
		}

		public override TypedValue AsTypedValue()
		{
			// The code unit widens to IntValue without sign extension.
			return new IntValue(ToInt32());
		}
	}

	/// <summary>
	/// byte类型
	/// </summary>
	private sealed class ByteValue : StackValue
	{
		private byte byteValue;

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public ByteValue(byte value)
		{
			byteValue = value;
		}

		public override ushort ToUInt16()
		{
			return byteValue;
		}

		public override TypedValue AsTypedValue()
		{
			// Zero-extends, so 255 stays 255 as an IntValue.
			return new IntValue(ToInt32());
		}

		public override byte ToByte()
		{
			return byteValue;
		}

		public override short ToInt16()
		{
			return byteValue;
		}

		public override void SetValue(object value)
		{
			byteValue = Convert.ToByte(value);
		}

		public override sbyte ToSByte()
		{
			// Reinterprets the bits, e.g. 200 becomes -56.
			return (sbyte)byteValue;
		}

		public override StackValue Clone()
		{
			return new ByteValue(byteValue);
		}

		public override object GetValue()
		{
			return byteValue;
		}

		public override uint ToUInt32()
		{
			return byteValue;
		}

		public override int ToInt32()
		{
			return byteValue;
		}
	}

	/// <summary>
	/// sbyte类型
	/// </summary>
	private sealed partial class SByteValue : StackValue
	{
		private sbyte sbyteValue;

		public override sbyte ToSByte()
		{
			return sbyteValue;
		}

		public override short ToInt16()
		{
			return sbyteValue;
		}

		public override int ToInt32()
		{
			return sbyteValue;
		}

		public override StackValue Clone()
		{
			return new SByteValue(sbyteValue);
		}

		public override ushort ToUInt16()
		{
			// Sign-extends then reinterprets, e.g. -1 becomes 65535.
			return (ushort)sbyteValue;
		}

		public override byte ToByte()
		{
			// Reinterprets the bits, e.g. -1 becomes 255.
			return (byte)sbyteValue;
		}

		public override void SetValue(object value)
		{
			sbyteValue = Convert.ToSByte(value);
		}

		public override object GetValue()
		{
			return sbyteValue;
		}

		public override Type GetValueType()
		{
			return typeof(sbyte);
		}

		public override TypedValue AsTypedValue()
		{
			// Sign-extends, so -1 stays -1 as an IntValue.
			return new IntValue(ToInt32());
		}

		public override uint ToUInt32()
		{
			// Sign-extends then reinterprets, e.g. -1 becomes 4294967295.
			return (uint)sbyteValue;
		}
	}

	/// <summary>
	/// uint类型
	/// </summary>
	private sealed class UIntValue : StackValue
	{
		private uint uintValue;

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public UIntValue(uint value)
		{
			uintValue = value;
		}

		public override void SetValue(object value)
		{
			uintValue = Convert.ToUInt32(value);
		}

		public override TypedValue AsTypedValue()
		{
			// Goes through ToInt32, which reinterprets the bits, so 4294967295 becomes an IntValue
			// of -1.
			return new IntValue(ToInt32());
		}

		public override ushort ToUInt16()
		{
			return (ushort)uintValue;
		}

		public override short ToInt16()
		{
			return (short)uintValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)uintValue;
		}

		public override object GetValue()
		{
			return uintValue;
		}

		public override int ToInt32()
		{
			// Unchecked cast: values above int.MaxValue come out negative.
			return (int)uintValue;
		}

		public override uint ToUInt32()
		{
			return uintValue;
		}

		public override byte ToByte()
		{
			return (byte)uintValue;
		}

		public override StackValue Clone()
		{
			return new UIntValue(uintValue);
		}
	}

	/// <summary>
	/// ulong类型
	/// </summary>
	private sealed partial class ULongValue : StackValue
	{
		private ulong ulongValue;

		public override byte ToByte()
		{
			return (byte)ulongValue;
		}

		public override uint ToUInt32()
		{
			return (uint)ulongValue;
		}

		public override ulong ToUInt64()
		{
			return ulongValue;
		}

		public override object GetValue()
		{
			return ulongValue;
		}

		public override void SetValue(object value)
		{
			ulongValue = Convert.ToUInt64(value);
		}

		public override ushort ToUInt16()
		{
			return (ushort)ulongValue;
		}

		public override long ToInt64()
		{
			return (long)ulongValue;
		}

		public override int ToInt32()
		{
			// Keeps only the low 32 bits and reads them as signed.
			return (int)ulongValue;
		}

		public override TypedValue AsTypedValue()
		{
			// Widens to LongValue by reinterpreting the bits, so ulong.MaxValue becomes -1.
			return new LongValue(ToInt64());
		}

		public override short ToInt16()
		{
			return (short)ulongValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)ulongValue;
		}

		public override StackValue Clone()
		{
			return new ULongValue(ulongValue);
		}
	}

	/// <summary>
	/// 对象引用类型
	/// </summary>
	private sealed class ReferenceValue : TypedValue
	{
		private object objectValue;

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="value"></param>
		public ReferenceValue(object value)
		{
			objectValue = value;
		}

		public override StackValue Clone()
		{
			return new ReferenceValue(objectValue);
		}

		public override Type GetValueType()
		{
			// Always reports object, whatever the runtime type of the held reference.
			return typeof(object);
		}

		public override void SetValue(object value)
		{
			objectValue = value;
		}

		public override bool ToBoolean()
		{
			// True for any non-null reference, false only for null.
			return objectValue != null;
		}

		/// <summary>
		/// 比较两个引用,同一引用为1,右值为空为64,否则为2
		/// </summary>
		/// <param name="left">左操作值</param>
		/// <param name="right">右操作值</param>
		/// <returns></returns>
		public static StackValue Compare(StackValue left, StackValue right)
		{
			object leftValue = left.GetValue();
			object rightValue = right.GetValue();
			int result;
			// Both values are typed object, so == compares references: two separately boxed equal
			// numbers count as different and give 2.
			if (leftValue == rightValue)
			{
				result = 1;
			}
			else
			{
				// A differing pair gives 64 only when the right value is null; a null left with a
				// non-null right gives 2.
				result = rightValue != null ? 2 : 64;
			}
			return new IntValue(result);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override object GetValue()
		{
			return objectValue;
		}
	}

	/// <summary>
	/// 指针类型
	/// </summary>
	private sealed partial class PointerValue : TypedValue
	{
		/// <summary>
		/// Type reported by GetValueType, passed on again when cloning.
		/// </summary>
		private Type targetType;
		/// <summary>
		/// Wrapped form of rawValue made by WrapObject; the numeric conversions and ChangeType read
		/// this, not rawValue.
		/// </summary>
		private StackValue innerValue;
		/// <summary>
		/// The boxed pointer itself, returned by GetValue and unboxed by ToPointer.
		/// </summary>
		private object rawValue;

		public override double ToDouble()
		{
			return innerValue.ToDouble();
		}

		public override uint ToUInt32()
		{
			return innerValue.ToUInt32();
		}

		public override ushort ToUInt16()
		{
			return innerValue.ToUInt16();
		}

		public override object GetValue()
		{
			return rawValue;
		}

		public override int ToInt32()
		{
			return innerValue.ToInt32();
		}

		public override long ToInt64()
		{
			return innerValue.ToInt64();
		}

		public override ulong ToUInt64()
		{
			return innerValue.ToUInt64();
		}

		public override StackValue Clone()
		{
			// Rebuilds from rawValue and targetType through the constructor rather than copying
			// innerValue.
			return new PointerValue(rawValue, targetType);
		}

		public override bool ToBoolean()
		{
			return rawValue != null;
		}

		public override unsafe void* ToPointer()
		{
			// Pointer.Unbox throws ArgumentException unless rawValue is a
			// System.Reflection.Pointer box.
			return Pointer.Unbox(rawValue);
		}

		public override void SetValue(object value)
		{
			// Both fields must change together; setting only rawValue would leave the conversions
			// reading the old wrapped value.
			rawValue = value;
			innerValue = WrapObject(value);
		}

		public override Type GetValueType()
		{
			return targetType;
		}

		public override object ChangeType(Type type, bool unsigned)
		{
			// The conversion is done by the wrapped value, so its own rules for the unsigned flag
			// apply.
			return innerValue.ChangeType(type, unsigned);
		}
	}
}
