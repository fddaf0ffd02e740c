using System;
using System.Reflection;

public partial class ValueAccessors
{
	private unsafe void LoadObject()
	{
		Type type = ResolveTypeToken(reader.ReadInt32());
		StackValue value = stack.Pop();
		// An accessor is passed straight to conversion, which reads through it; any other value is
		// treated as an address and read through a MemoryValue of the token's type. A zero
		// address is not read: it throws NullReferenceException.
		if (!value.IsAccessor())
		{
			IntPtr address;
			// A boxed System.Reflection.Pointer cannot be turned into an address by ToIntPtr, so
			// it is unboxed to its raw pointer first.
			if (!(value.GetValue() is Pointer))
			{
				address = value.ToIntPtr();
			}
			else
			{
				address = new IntPtr(Pointer.Unbox(value.GetValue()));
			}
			if (address == IntPtr.Zero)
			{
				throw new NullReferenceException();
			}
			value = new MemoryValue(address, type);
		}
		stack.Push(ConvertToValue(value, type));
	}

	private void Subtract()
	{
		// Operands are popped in reverse push order, so the value popped first is the right-hand
		// operand and the result is left minus right.
		StackValue right = stack.Pop();
		StackValue left = stack.Pop();
		byte flags = reader.ReadByte();
		// Flag bit 0x40 selects unsigned arithmetic and bit 0x02 enables overflow checking; other
		// bits are ignored here.
		bool isUnsigned = (flags & 0x40) != 0;
		bool checkOverflow = (flags & 0x02) != 0;
		switch (GetCommonTypeCode(left, right))
		{
			case TypeCode.Int32:
				stack.Push(IntValue.Subtract(left, right, checkOverflow, isUnsigned));
				return;
			// UInt32 and UInt64 common codes are routed to pointer subtraction rather than to an
			// integer helper.
			case TypeCode.UInt32:
			case TypeCode.UInt64:
				stack.Push(PointerValue.SubtractPointer(left, right, checkOverflow, isUnsigned));
				return;
			case TypeCode.Int64:
				stack.Push(LongValue.Subtract(left, right, checkOverflow, isUnsigned));
				return;
			case TypeCode.Single:
				stack.Push(FloatValue.Subtract(left, right, checkOverflow, isUnsigned));
				return;
			case TypeCode.Double:
				stack.Push(DoubleValue.Subtract(left, right, checkOverflow, isUnsigned));
				return;
			default:
				throw new InvalidOperationException();
		}
	}

	private void EndFinally()
	{
		if (pendingException == null)
		{
			reader.RestoreOffset();
			return;
		}
		DispatchException();
	}

	private void LoadArgument()
	{
		short index = reader.ReadInt16();
		// The slot is cloned so the pushed copy and the original slot do not share one mutable
		// StackValue.
		StackValue value = stack.GetAt(index);
		stack.Push(value.Clone());
	}

	/// <summary>
	/// Converts either a StackValue or a raw boxed object to the stack representation of type; a
	/// null raw object becomes the type's default value for enums, IntPtr, UIntPtr, pointers and
	/// other value types.
	/// </summary>
	private unsafe StackValue ConvertToValue(object obj, Type type)
	{
		StackValue stackValue = obj as StackValue;
		// Enums are checked before GetTypeCode, which would otherwise report the underlying
		// integer code and lose the enum type.
		if (type.IsEnum)
		{
			if (stackValue != null)
			{
				obj = stackValue.GetValue();
			}
			if (obj != null && !(obj is Enum))
			{
				// A raw underlying integer is wrapped as the enum type, so a stored 2 becomes the
				// member with value 2.
				obj = Enum.ToObject(type, obj);
			}
			Enum enumValue;
			if (obj != null)
			{
				enumValue = (Enum)obj;
			}
			else
			{
				enumValue = (Enum)Activator.CreateInstance(type);
			}
			return new EnumValue(enumValue);
		}

		switch (Type.GetTypeCode(type))
		{
			case TypeCode.Boolean:
				return new BoolValue(stackValue != null ? stackValue.ToBoolean() : Convert.ToBoolean(obj));
			case TypeCode.Char:
				return new CharValue(stackValue != null ? stackValue.ToChar() : Convert.ToChar(obj));
			case TypeCode.SByte:
				return new SByteValue(stackValue != null ? stackValue.ToSByte() : Convert.ToSByte(obj));
			case TypeCode.Byte:
				return new ByteValue(stackValue != null ? stackValue.ToByte() : Convert.ToByte(obj));
			case TypeCode.Int16:
				return new ShortValue(stackValue != null ? stackValue.ToInt16() : Convert.ToInt16(obj));
			case TypeCode.UInt16:
				return new UShortValue(stackValue != null ? stackValue.ToUInt16() : Convert.ToUInt16(obj));
			case TypeCode.Int32:
				return new IntValue(stackValue != null ? stackValue.ToInt32() : Convert.ToInt32(obj));
			case TypeCode.UInt32:
				return new UIntValue(stackValue != null ? stackValue.ToUInt32() : Convert.ToUInt32(obj));
			case TypeCode.Int64:
				return new LongValue(stackValue != null ? stackValue.ToInt64() : Convert.ToInt64(obj));
			case TypeCode.UInt64:
				return new ULongValue(stackValue != null ? stackValue.ToUInt64() : Convert.ToUInt64(obj));
			case TypeCode.Single:
				return new FloatValue(stackValue != null ? stackValue.ToSingle() : Convert.ToSingle(obj));
			case TypeCode.Double:
				return new DoubleValue(stackValue != null ? stackValue.ToDouble() : Convert.ToDouble(obj));
			case TypeCode.String:
				return new StringValue(stackValue != null ? stackValue.ToString() : (string)obj);
		}

		if (type == typeof(IntPtr))
		{
			if (stackValue != null)
			{
				return new IntPtrValue(stackValue.ToIntPtr());
			}
			IntPtr pointerValue;
			if (obj == null)
			{
				pointerValue = IntPtr.Zero;
			}
			else
			{
				pointerValue = (IntPtr)obj;
			}
			return new IntPtrValue(pointerValue);
		}

		if (type == typeof(UIntPtr))
		{
			if (stackValue != null)
			{
				return new UIntPtrValue(stackValue.ToUIntPtr());
			}
			UIntPtr pointerValue;
			if (obj == null)
			{
				pointerValue = UIntPtr.Zero;
			}
			else
			{
				pointerValue = (UIntPtr)obj;
			}
			return new UIntPtrValue(pointerValue);
		}

		if (type.IsValueType)
		{
			if (stackValue != null)
			{
				return new StructValue(stackValue.GetValue());
			}
			object boxed;
			if (obj != null)
			{
				boxed = obj;
			}
			else
			{
				boxed = Activator.CreateInstance(type);
			}
			return new StructValue(boxed);
		}

		if (type.IsArray)
		{
			Array array;
			if (stackValue == null)
			{
				array = (Array)obj;
			}
			else
			{
				array = (Array)stackValue.GetValue();
			}
			return new ArrayValue(array);
		}

		// Pointer types are rebuilt with Pointer.Box so the boxed pointer carries the target
		// pointer type, not the source one.
		if (type.IsPointer)
		{
			if (stackValue != null)
			{
				object boxedPointer = Pointer.Box(stackValue.ToPointer(), type);
				return new PointerValue(boxedPointer, type);
			}
			UIntPtr address;
			if (obj == null)
			{
				address = UIntPtr.Zero;
			}
			else
			{
				address = (UIntPtr)Pointer.Unbox(obj);
			}
			object boxed = Pointer.Box((void*)address, type);
			return new PointerValue(boxed, type);
		}

		// Any remaining reference type, including null, is wrapped unchanged.
		object reference;
		if (stackValue == null)
		{
			reference = obj;
		}
		else
		{
			reference = stackValue.GetValue();
		}
		return new ReferenceValue(reference);
	}

	private void Negate()
	{
		StackValue value = stack.Pop();
		// Only Int32, Int64, Single and Double can be negated; every other type code throws.
		switch (value.GetTypeCode())
		{
			case TypeCode.Int32:
				stack.Push(IntValue.Negate(value));
				return;
			case TypeCode.Int64:
				stack.Push(LongValue.Negate(value));
				return;
			case TypeCode.Single:
				stack.Push(FloatValue.Negate(value));
				return;
			case TypeCode.Double:
				stack.Push(DoubleValue.Negate(value));
				return;
			default:
				throw new InvalidOperationException();
		}
	}

	private void Add()
	{
		// Addition is commutative, so passing right before left to GetCommonTypeCode and the Add
		// helpers gives the same sum as the usual order.
		StackValue right = stack.Pop();
		StackValue left = stack.Pop();
		byte flags = reader.ReadByte();
		bool isUnsigned = (flags & 0x40) != 0;
		bool checkOverflow = (flags & 0x02) != 0;
		switch (GetCommonTypeCode(right, left))
		{
			case TypeCode.Int32:
				stack.Push(IntValue.Add(right, left, checkOverflow, isUnsigned));
				return;
			case TypeCode.UInt32:
			case TypeCode.UInt64:
				stack.Push(PointerValue.AddPointer(right, left, checkOverflow, isUnsigned));
				return;
			case TypeCode.Int64:
				stack.Push(LongValue.Add(right, left, checkOverflow, isUnsigned));
				return;
			case TypeCode.Single:
				stack.Push(FloatValue.Add(right, left, checkOverflow, isUnsigned));
				return;
			case TypeCode.Double:
				stack.Push(DoubleValue.Add(right, left, checkOverflow, isUnsigned));
				return;
			default:
				throw new InvalidOperationException();
		}
	}
}
