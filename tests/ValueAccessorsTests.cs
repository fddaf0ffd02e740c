/*
 * Tests ValueAccessors by assembling method bodies from raw opcode bytes, running them with
 * Execute on the given arguments and checking the value returned or the exception thrown. Ldarg
 * encodes an argument load, Body concatenates the pieces, Binary and LoadAs wrap the two common
 * body shapes, and TypeSpecToken finds the token ldobj needs for pointer types. The cases cover
 * ldobj through addresses, add, sub and neg with the Overflow and Unsigned flags, pointer
 * arithmetic, and exception clauses. The class is unsafe because tests pass addresses of locals.
 */
using System;
using System.Reflection;
using Xunit;

public unsafe class ValueAccessorsTests
{
	/// <summary>
	/// In these bodies Add and Sub are followed by one flags byte, Ldobj by a four-byte token, and
	/// Neg and Endfinally by nothing.
	/// </summary>
	private const byte Add = 0x58, Sub = 0x59, Neg = 0x65, Ldobj = 0x71, Endfinally = 0xDC;
	/// <summary>
	/// Flags combine by bitwise or, so Overflow | Unsigned is 0x42.
	/// </summary>
	private const byte Unsigned = 0x40, Overflow = 0x02;

	private struct Pair
	{
		public int A;
		public int B;
	}

	private enum Shade : byte
	{
		None,
		Light,
		Dark
	}

	private static readonly Module Own = typeof(ValueAccessorsTests).Module;
	private static readonly Module Core = typeof(int).Module;

	private static byte[] Ldarg(short index)
	{
		// Four bytes per load with the index low byte first: Ldarg(2) is FE 09 02 00, which is why
		// the offsets in later tests step by four.
		return new byte[] { 0xFE, 0x09, (byte)index, (byte)(index >> 8) };
	}

	private static byte[] Body(params byte[][] parts)
	{
		byte[] body = Array.Empty<byte>();
		foreach (byte[] part in parts)
		{
			body = [.. body, .. part];
		}
		return body;
	}

	private static object Binary(byte opcode, byte flags, object left, object right)
	{
		// Argument 0 is pushed first, so left is the first operand: Sub with 5 and 3 gives 2.
		return new ValueAccessors(Own, Body(Ldarg(0), Ldarg(1), [opcode, flags])).Execute(left, right);
	}

	private static object LoadAs(Module module, int token, object address)
	{
		// BitConverter writes the token in the host's byte order; the tests pass Core for
		// core-library types and Own for types declared in this assembly.
		byte[] operand = BitConverter.GetBytes(token);
		return new ValueAccessors(module, Body(Ldarg(0), [Ldobj], operand)).Execute(address);
	}

	private static int TypeSpecToken(Type type)
	{
		// Pointer types get their token by scanning upward from 0x1B000001 until Own resolves one
		// to the requested type.
		for (int token = 0x1B000001; ; token++)
		{
			if (Own.ResolveType(token) == type)
			{
				return token;
			}
		}
	}

	private static object PointerArithmetic(byte opcode, byte flags, long address, int offset)
	{
		// The address is stored in the local cell, and the body loads it back through ldobj as a
		// byte* before adding or subtracting offset, so 0x1000 plus 16 is expected to give 0x1010.
		long cell = address;
		byte[] operand = BitConverter.GetBytes(TypeSpecToken(typeof(byte*)));
		byte[] body = Body(Ldarg(0), [Ldobj], operand, Ldarg(1), [opcode, flags]);
		return new ValueAccessors(Own, body).Execute((IntPtr)(&cell), offset);
	}

	[Fact]
	public void LdobjReadsThroughAnAddress()
	{
		long cell = 42;
		// cell is a long; reading it as an int takes its first four bytes, which hold 42 on a
		// little-endian host.
		Assert.Equal(42, LoadAs(Core, typeof(int).MetadataToken, (IntPtr)(&cell)));
		// A boxed pointer is accepted as the address as well as an IntPtr.
		object boxed = Pointer.Box(&cell, typeof(long*));
		Assert.Equal(42L, LoadAs(Core, typeof(long).MetadataToken, boxed));
		Assert.Throws<NullReferenceException>(() => LoadAs(Core, typeof(DayOfWeek).MetadataToken, IntPtr.Zero));
	}

	[Fact]
	public void LdobjReadsStructsAndPointers()
	{
		Pair pair = new Pair { A = 1, B = 2 };
		Assert.Equal(pair, LoadAs(Own, typeof(Pair).MetadataToken, (IntPtr)(&pair)));
		long cell = 0x1234;
		// Reading an int* is expected to yield a boxed pointer whose value is the 0x1234 stored in
		// cell.
		object pointer = LoadAs(Own, TypeSpecToken(typeof(int*)), (IntPtr)(&cell));
		Assert.Equal((IntPtr)0x1234, (IntPtr)Pointer.Unbox(pointer));
	}

	[Fact]
	public void LdobjReadsEnumsAsTheirMembers()
	{
		long cell = 1;
		Assert.Equal(DayOfWeek.Monday, LoadAs(Core, typeof(DayOfWeek).MetadataToken, (IntPtr)(&cell)));
		cell = 2;
		// Shade has byte storage, so only the low byte 2 is read, and the expected result is the
		// enum member, not the number.
		Assert.Equal(Shade.Dark, LoadAs(Own, typeof(Shade).MetadataToken, (IntPtr)(&cell)));
	}

	[Fact]
	public void AddSumsTwoValues()
	{
		Assert.Equal(5, Binary(Add, 0, 2, 3));
	}

	[Fact]
	public void SubSubtractsRightFromLeft()
	{
		Assert.Equal(2, Binary(Sub, 0, 5, 3));
	}

	[Fact]
	public void IntegerArithmeticFollowsTheFlags()
	{
		// Without flags int.MaxValue + 1 wraps; with Unsigned, -1 is read as uint.MaxValue so
		// adding 1 overflows, and 0 - 1 underflows.
		Assert.Equal(int.MinValue, Binary(Add, 0, int.MaxValue, 1));
		Assert.Throws<OverflowException>(() => Binary(Add, Overflow, int.MaxValue, 1));
		Assert.Throws<OverflowException>(() => Binary(Add, Overflow | Unsigned, -1, 1));
		Assert.Throws<OverflowException>(() => Binary(Sub, Overflow | Unsigned, 0, 1));
		// Mixing an int with a long is expected to give a long.
		Assert.Equal(5L, Binary(Add, 0, 2, 3L));
		Assert.Throws<OverflowException>(() => Binary(Add, Overflow, long.MaxValue, 1L));
		Assert.Throws<OverflowException>(() => Binary(Sub, Overflow | Unsigned, 0L, 1L));
		Assert.Equal(-1L, Binary(Sub, 0, 0L, 1L));
	}

	[Fact]
	public void FloatingArithmeticWidensAndReadsUnsigned()
	{
		Assert.Equal(3.5f, Binary(Add, 0, 1.5f, 2));
		Assert.Equal(-1f, Binary(Add, 0, -1L, 0f));
		// With Unsigned, -1L is read as 2^64 - 1 before the conversion to float.
		Assert.Equal(18446744073709551615f, Binary(Add, Unsigned, -1L, 0f));
		// The Overflow flag is expected to have no effect on floating operands.
		Assert.Equal(0.5f, Binary(Sub, Overflow, 2.5f, 2f));
		Assert.Equal(2.0, Binary(Add, 0, 1.5, 0.5f));
		Assert.Equal(1.25, Binary(Sub, 0, 1.5, 0.25));
	}

	[Fact]
	public void PointerArithmeticKeepsThePointerType()
	{
		object sum = PointerArithmetic(Add, 0, 0x1000, 16);
		Assert.Equal((IntPtr)0x1010, (IntPtr)Pointer.Unbox(sum));
		object difference = PointerArithmetic(Sub, 0, 0x1000, 16);
		Assert.Equal((IntPtr)0xFF0, (IntPtr)Pointer.Unbox(difference));
		Assert.Throws<OverflowException>(() => PointerArithmetic(Sub, Overflow | Unsigned, 0, 1));
	}

	[Fact]
	public void NegNegatesEachArithmeticType()
	{
		byte[] body = Body(Ldarg(0), [Neg]);
		Assert.Equal(-5, new ValueAccessors(Own, body).Execute(5));
		// A short operand is expected to negate to an int.
		Assert.Equal(-5, new ValueAccessors(Own, body).Execute((short)5));
		Assert.Equal(long.MinValue, new ValueAccessors(Own, body).Execute(long.MinValue));
		Assert.Equal(-1.5f, new ValueAccessors(Own, body).Execute(1.5f));
		Assert.Equal(-1.5, new ValueAccessors(Own, body).Execute(1.5));
	}

	[Fact]
	public void StringOperandsAreRefused()
	{
		Assert.Throws<InvalidOperationException>(() => Binary(Add, 0, "a", 1));
		Assert.Throws<InvalidOperationException>(() => new ValueAccessors(Own, Body(Ldarg(0), [Neg])).Execute("a"));
	}

	[Fact]
	public void LdargPushesTheSlotItNames()
	{
		Assert.Equal(30, new ValueAccessors(Own, Ldarg(2)).Execute(10, 20, 30));
	}

	[Fact]
	public void CatchTakesAnOverflowAndEndfinallyGoesOn()
	{
		// 0 ldarg 0, 4 ldarg 1, 8 add.ovf, 10 ldarg 2, 14 endfinally (the catch handler).
		ValueAccessors interpreter = new ValueAccessors(Own, Body(Ldarg(0), Ldarg(1), [Add, Overflow], Ldarg(2), [Endfinally]));
		interpreter.AddExceptionClause(0, 0, 14);
		// The add overflows, the handler pushes argument 2, and Execute is expected to return 7.
		Assert.Equal(7, interpreter.Execute(int.MaxValue, 1, 7));
	}

	[Fact]
	public void FinallyPassesTheExceptionOn()
	{
		// 8 add.ovf is in the finally's range; its endfinally at 10 is in the catch's range.
		ValueAccessors interpreter = new ValueAccessors(Own, Body(Ldarg(0), Ldarg(1), [Add, Overflow, Endfinally]));
		interpreter.AddExceptionClause(2, 0, 10);
		interpreter.AddExceptionClause(0, 10, 1);
		// Execute is expected to return the exception object here rather than throw it.
		Assert.IsType<OverflowException>(interpreter.Execute(int.MaxValue, 1));
	}

	[Fact]
	public void ExceptionWithoutClauseLeavesExecute()
	{
		Assert.Throws<InvalidProgramException>(() => new ValueAccessors(Own, [0x00]).Execute());
		ValueAccessors interpreter = new ValueAccessors(Own, Body(Ldarg(0), Ldarg(1), [Add, Overflow]));
		// This is the clause that covers the endfinally at offset 10 in
		// FinallyPassesTheExceptionOn; this body ends at offset 9, so the overflow at 8 is
		// expected to leave Execute.
		interpreter.AddExceptionClause(0, 10, 1);
		Assert.Throws<OverflowException>(() => interpreter.Execute(int.MaxValue, 1));
	}
}
