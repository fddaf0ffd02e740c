using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public partial class ValueAccessors
{
	private static readonly TypeCode[] arithmeticCodes = { TypeCode.Int32, TypeCode.Int64, TypeCode.Single, TypeCode.Double };

	private readonly Module module;
	private readonly byte[] code;
	private readonly ExceptionClauseList clauses = new ExceptionClauseList();
	private CodeReader reader;
	private EvaluationStack stack;
	private Exception pendingException;
	private int instructionOffset;

	/// <summary>
	/// Creates an interpreter for one body; type tokens in the body are resolved in module.
	/// </summary>
	public ValueAccessors(Module module, byte[] code)
	{
		this.module = module;
		this.code = code;
	}

	/// <summary>
	/// Adds a clause of kind 0 (catch) or any other kind (finally, fault) that protects
	/// [offset, offset + size); its handler starts at offset + size.
	/// </summary>
	public void AddExceptionClause(byte kind, int offset, int size)
	{
		clauses.AddEntry(kind, offset, size);
	}

	/// <summary>
	/// Pushes the arguments as slots 0, 1, ..., runs the body to its end and returns the value on
	/// top of the stack.
	/// </summary>
	public object Execute(params object[] arguments)
	{
		reader = new CodeReader(code);
		stack = new EvaluationStack();
		pendingException = null;
		foreach (object argument in arguments)
		{
			stack.Push(ConvertToValue(argument, argument == null ? typeof(object) : argument.GetType()));
		}
		while (reader.Offset < code.Length)
		{
			instructionOffset = reader.Offset;
			try
			{
				ExecuteInstruction();
			}
			// An exception that DispatchException itself lets leave (from endfinally) is not
			// dispatched a second time.
			catch (Exception exception) when (exception != pendingException)
			{
				pendingException = exception;
				DispatchException();
			}
		}
		return stack.Pop().GetValue();
	}

	private void ExecuteInstruction()
	{
		byte opcode = reader.ReadByte();
		switch (opcode)
		{
			case 0x71:
				LoadObject();
				return;
			case 0x58:
				Add();
				return;
			case 0x59:
				Subtract();
				return;
			case 0x65:
				Negate();
				return;
			case 0xDC:
				EndFinally();
				return;
			case 0xFE:
				if (reader.ReadByte() == 0x09)
				{
					LoadArgument();
					return;
				}
				break;
		}
		throw new InvalidProgramException();
	}

	/// <summary>
	/// Moves the reader into the handler of the first clause that protects the current
	/// instruction; with none, the pending exception leaves Execute.
	/// </summary>
	private void DispatchException()
	{
		foreach (ExceptionClause clause in clauses.GetEntries())
		{
			if (instructionOffset >= clause.GetOffset() && instructionOffset < clause.GetOffset() + clause.GetSize())
			{
				reader.SaveOffset();
				reader.Offset = clause.GetOffset() + clause.GetSize();
				if (clause.GetKind() == 0)
				{
					stack.Push(new ReferenceValue(pendingException));
					pendingException = null;
				}
				return;
			}
		}
		ExceptionDispatchInfo.Capture(pendingException).Throw();
	}

	private Type ResolveTypeToken(int token)
	{
		return module.ResolveType(token);
	}

	/// <summary>
	/// A pointer operand decides; equal codes give that code; two of Int32, Int64, Single and
	/// Double give the wider; anything else gives Object.
	/// </summary>
	private static TypeCode GetCommonTypeCode(StackValue left, StackValue right)
	{
		if (left is PointerValue)
		{
			return left.GetTypeCode();
		}
		if (right is PointerValue)
		{
			return right.GetTypeCode();
		}
		TypeCode leftCode = left.GetTypeCode();
		TypeCode rightCode = right.GetTypeCode();
		if (leftCode == rightCode)
		{
			return leftCode;
		}
		int leftRank = Array.IndexOf(arithmeticCodes, leftCode);
		int rightRank = Array.IndexOf(arithmeticCodes, rightCode);
		if (leftRank < 0 || rightRank < 0)
		{
			return TypeCode.Object;
		}
		return arithmeticCodes[Math.Max(leftRank, rightRank)];
	}

	/// <summary>
	/// Reads the body's bytes; little-endian for multi-byte operands.
	/// </summary>
	private sealed class CodeReader
	{
		private readonly byte[] code;
		private int savedOffset = -1;

		public CodeReader(byte[] code)
		{
			this.code = code;
		}

		public int Offset { get; set; }

		public byte ReadByte()
		{
			return code[Offset++];
		}

		public short ReadInt16()
		{
			short value = BinaryPrimitives.ReadInt16LittleEndian(code.AsSpan(Offset));
			Offset += 2;
			return value;
		}

		public int ReadInt32()
		{
			int value = BinaryPrimitives.ReadInt32LittleEndian(code.AsSpan(Offset));
			Offset += 4;
			return value;
		}

		public void SaveOffset()
		{
			savedOffset = Offset;
		}

		/// <summary>
		/// Goes back to the saved offset once; with nothing saved the reader stays where it is.
		/// </summary>
		public void RestoreOffset()
		{
			if (savedOffset >= 0)
			{
				Offset = savedOffset;
				savedOffset = -1;
			}
		}
	}

	/// <summary>
	/// The evaluation stack; slot 0 is the bottom.
	/// </summary>
	private sealed class EvaluationStack
	{
		private readonly List<StackValue> slots = new List<StackValue>();

		public void Push(StackValue value)
		{
			slots.Add(value);
		}

		public StackValue Pop()
		{
			StackValue value = slots[slots.Count - 1];
			slots.RemoveAt(slots.Count - 1);
			return value;
		}

		public StackValue GetAt(int index)
		{
			return slots[index];
		}
	}

	private sealed partial class ExceptionClause
	{
		public ExceptionClause(byte kind, int offset, int size)
		{
			this.kind = kind;
			this.offset = offset;
			this.size = size;
		}
	}

	private sealed partial class ExceptionClauseList
	{
		public ExceptionClauseList()
		{
			this.entries = new List<ExceptionClause>();
		}
	}
}
