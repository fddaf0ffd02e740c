/*
 * Gives typed views over values held as object fields, array elements, methods, native pointers,
 * enums and raw unmanaged memory, each overriding the StackValue conversion members. IntPtrValue,
 * UIntPtrValue and EnumValue keep the original value and also a source IntValue or LongValue,
 * sized by IntPtr.Size or by the enum's underlying type; most numeric conversions are forwarded to
 * that source. FieldAccessor and ArrayElementAccessor read through their owner or array on every
 * call, and ArrayElementAccessor writes a changed struct back because Array.GetValue hands out
 * boxed copies. MemoryValue reads and writes the unmanaged address it holds through Marshal,
 * taking the width from the member called or from the value's runtime type. ExceptionClause and
 * ExceptionClauseList only hold and collect kind, offset and size triples.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;

public partial class ValueAccessors {
  private sealed partial class FieldAccessor
  : ValueAccessors.ValueAccessor {

    /// <summary>
    /// When the owner holds a pointer and the field belongs to a struct, the struct is first copied
    /// out of unmanaged memory at the owner's address with PtrToStructure, since FieldInfo.GetValue
    /// needs a managed instance; otherwise the owner's own value is the target. A struct read this
    /// way is a snapshot taken on this call, so later changes to that memory are not seen until
    /// GetValue runs again.
    /// </summary>
    public override Object GetValue() {
      Object target = default;
      
      if (this.owner.GetValueType().IsPointer && this.fieldInfo.DeclaringType.IsValueType) {
        target = Marshal.PtrToStructure(this.owner.GetIntPtr(), this.fieldInfo.DeclaringType);

      } else {
        target = this.owner.GetValue();

      }

      return fieldInfo.GetValue(target);
    }

  }

  private sealed partial class ArrayElementAccessor
  : ValueAccessors.ValueAccessor {
    /// <summary>
    /// The copy refers to the same array object and index, so writes through either accessor change
    /// the same element.
    /// </summary>
    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.ArrayElementAccessor(this.array, this.index);
    }
    
    /// <summary>
    /// Incoming values are converted to the element's primitive type because Array.SetValue only
    /// widens: an Int32 value of 7 stored into a short[] becomes (short)7 here. Convert checks the
    /// range, so storing 70000 into a short[] throws OverflowException.
    /// </summary>
    public override void SetValue(Object value) {
      
      switch (System.Type.GetTypeCode(this.array.GetType().GetElementType())) {
        case TypeCode.Boolean:
          
          value = System.Convert.ToBoolean(value);
          
          break;

        case TypeCode.SByte:
          
          value = System.Convert.ToSByte(value);
          
          break;

        case TypeCode.Byte:
          
          value = System.Convert.ToByte(value);
          
          break;

        case TypeCode.Char:
          
          value = System.Convert.ToChar(value);
          
          break;

        case TypeCode.Int16:
          
          value = System.Convert.ToInt16(value);
          
          break;

        case TypeCode.UInt16:
          
          value = System.Convert.ToUInt16(value);
          
          break;

        case TypeCode.Int32:
          
          value = System.Convert.ToInt32(value);
          
          break;

        case TypeCode.UInt32:
          
          value = System.Convert.ToUInt32(value);
          
          break;

        case TypeCode.Int64:
          
          value = System.Convert.ToInt64(value);
          
          break;

        case TypeCode.UInt64:
          
          value = System.Convert.ToUInt64(value);
          
          break;

        case TypeCode.Single:
          
          value = System.Convert.ToSingle(value);
          
          break;
      }

      // Element types not listed above, including double, enums and references, are stored as
      // given; Array.SetValue widens a primitive, so they must otherwise match the element type.
      this.array.SetValue(value, this.index);
    }

    /// <summary>
    /// For a struct element GetValue returns a boxed copy, so the field is set on that copy and the
    /// copy is stored back at the same index. For a class element the field change lands on the
    /// object the array already refers to, and no write-back is needed.
    /// </summary>
    public override void SetField(FieldInfo field, Object value) {
      Object target = this.GetValue();

      field.SetValue(target, value);

      if (target is ValueType) {
        
        this.SetValue(target);
      }
    }

    public override Type GetValueType() {
      
      return (this.array.GetType().GetElementType());
    }

    public override Object GetValue() {
      
      return this.array.GetValue(this.index);
    }

    private int index;

    private Array array;

  }

  private sealed partial class MethodValue
  : ValueAccessors.TypedValue {
    public override bool ToBoolean() {
      
      // A value with no method counts as false, as a null reference would.
      return (this.method != null);
    }

    public override IntPtr GetIntPtr() {
      
      // A null method makes this throw NullReferenceException.
      return this.method.MethodHandle.GetFunctionPointer();
    }

    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.MethodValue(this.method);
    }

    /// <summary>
    /// The cast throws InvalidCastException for anything other than a MethodBase; null is accepted,
    /// and ToBoolean then reports false.
    /// </summary>
    public override void SetValue(Object value) {
      
      this.method = (MethodBase)value;
    }

    public override Object GetValue() {
      
      return this.method;
    }

    private MethodBase method;
  }

  private sealed partial class IntPtrValue
  : ValueAccessors.TypedValue {
    public override TypeCode GetTypeCode() {
      
      return this.source.GetTypeCode();
    }

    public override float ToSingle() {
      
      return this.source.ToSingle();
    }

    public override UIntPtr GetUIntPtr() {
      
      return this.source.GetUIntPtr();
    }

    /// <summary>
    /// Builds the integer view of the pointer that the numeric, ChangeType and GetTypeCode members
    /// forward to: an IntValue in a 32-bit process and a LongValue in a 64-bit one, so conversions
    /// match the pointer's native width.
    /// </summary>
    private static ValueAccessors.StackValue FromPointer(IntPtr ptr) {
      if (IntPtr.Size == 4) {

        return (new ValueAccessors.IntValue(ptr.ToInt32()));
      }

      return (new ValueAccessors.LongValue(ptr.ToInt64()));
    }

    public override ushort ToUInt16() {

      return (this.source.ToUInt16());
    }

    public override double ToDouble() {
      
      return this.source.ToDouble();
    }

    public override short ToInt16() {
      
      return this.source.ToInt16();
    }

    public override IntPtr GetIntPtr() {
      
      return this.pointer;
    }

    public override Byte ToByte() {

      return (this.source.ToByte());
    }

    public override sbyte ToSByte() {

      return (this.source.ToSByte());
    }

    public override ulong ToUInt64() {
      
      return this.source.ToUInt64();
    }

    public override int ToInt32() {
      
      return (this.source.ToInt32());
    }

    /// <summary>
    /// pointer and source must change together: GetValue, GetIntPtr and ToPointer read pointer
    /// while the numeric members read source, so updating only one would make them disagree. The
    /// cast throws for anything that is not a boxed IntPtr.
    /// </summary>
    public override void SetValue(Object value) {
      this.pointer = (IntPtr)value;

      this.source = FromPointer(this.pointer);
    }

    public override uint ToUInt32() {
      
      return (this.source.ToUInt32());
    }

    public override Object GetValue() {
      
      return this.pointer;
    }

    public override unsafe void* ToPointer() {

      return (this.pointer).ToPointer();
    }

    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.IntPtrValue(this.pointer);
    }

    public override Object ChangeType(Type targetType, bool unsigned) {
      
      return this.source.ChangeType(targetType, unsigned);
    }

    public override bool ToBoolean() {
      
      // Only IntPtr.Zero counts as false.
      return (this.pointer != IntPtr.Zero);
    }

    public override long ToInt64() {
      
      return this.source.ToInt64();
    }

    private IntPtr pointer;

    private ValueAccessors.StackValue source;
  }

  private sealed partial class UIntPtrValue
  : ValueAccessors.TypedValue {
    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.UIntPtrValue(this.pointer);
    }

    public override IntPtr GetIntPtr() {
      
      return this.source.GetIntPtr();
    }

    public override Object GetValue() {
      
      return this.pointer;
    }

    public override byte ToByte() {
      
      return this.source.ToByte();
    }

    public override ushort ToUInt16() {
      
      return this.source.ToUInt16();
    }

    public override short ToInt16() {
      
      return this.source.ToInt16();
    }

    public override sbyte ToSByte() {
      
      return this.source.ToSByte();
    }

    public override UIntPtr GetUIntPtr() {
      
      return this.pointer;
    }

    public override ulong ToUInt64() {
      
      return this.source.ToUInt64();
    }

    public override long ToInt64() {
      
      return this.source.ToInt64();
    }

    public override bool ToBoolean() {
      
      return (pointer != UIntPtr.Zero);
    }

    /// <summary>
    /// The reported type stays UIntPtr even though conversions go through a signed source.
    /// </summary>
    public override Type GetValueType() {
      
      return typeof(UIntPtr);
    }

    public override Object ChangeType(System.Type targetType, bool unsigned) {
      
      return this.source.ChangeType(targetType, unsigned);
    }

    public override int ToInt32() {
      
      return this.source.ToInt32();
    }

    /// <summary>
    /// Reinterprets the unsigned address as signed when compiled unchecked, as C# is by default: on
    /// 32 bits 0xFFFFFFFF becomes IntValue(-1), and on 64 bits any address of 2^63 or more becomes
    /// a negative LongValue.
    /// </summary>
    private static ValueAccessors.StackValue FromUIntPtr(UIntPtr value) {
      if (IntPtr.Size == 4) {

        return (new ValueAccessors.IntValue((int)value.ToUInt32()));
      }

      return (new ValueAccessors.LongValue((long)value.ToUInt64()));
    }

    public override TypeCode GetTypeCode() {
      
      return this.source.GetTypeCode();
    }

    public override float ToSingle() {
      
      return this.source.ToSingle();
    }

    public override unsafe void* ToPointer() {

      return (this.pointer).ToPointer();
    }

    public override uint ToUInt32() {
      
      return (this.source.ToUInt32());
    }

    /// <summary>
    /// As in IntPtrValue, pointer and source are replaced together; the cast throws for anything
    /// that is not a boxed UIntPtr.
    /// </summary>
    public override void SetValue(Object value) {
      this.pointer = (UIntPtr)value;

      this.source = FromUIntPtr(this.pointer);
    }

    public override double ToDouble() {
      
      return this.source.ToDouble();
    }

    private UIntPtr pointer;

    private ValueAccessors.StackValue source;
  }

  private sealed partial class EnumValue
  : ValueAccessors.TypedValue {
    public override sbyte ToSByte() {
      
      return this.source.ToSByte();
    }

    public override short ToInt16() {
      
      return this.source.ToInt16();
    }

    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.EnumValue(this.enumValue);
    }

    public override Type GetValueType() {
      
      return this.enumValue.GetType();
    }

    public override TypeCode GetTypeCode() {
      
      return this.source.GetTypeCode();
    }

    /// <summary>
    /// Picks the 32-bit or 64-bit unsigned reading to match the pointer size, so the UIntPtr
    /// constructor gets a value of the process's native width.
    /// </summary>
    public override UIntPtr GetUIntPtr() {

      if (IntPtr.Size == 4) {

        return (new UIntPtr(this.ToUInt32()));
      }

      return (new UIntPtr(this.ToUInt64()));
    }

    public override double ToDouble() {
      
      return this.source.ToDouble();
    }

    public override Object ChangeType(System.Type targetType, bool unsigned) {
      
      return this.source.ChangeType(targetType, unsigned);
    }

    public override ValueAccessors.StackValue AsUnsigned() {
      
      return this.source.AsUnsigned();
    }

    public override uint ToUInt32() {
      
      return this.source.ToUInt32();
    }

    public override ulong ToUInt64() {
      
      return this.source.ToUInt64();
    }

    public override ushort ToUInt16() {
      
      return this.source.ToUInt16();
    }

    public override long ToInt64() {
      
      return this.source.ToInt64();
    }

    public override float ToSingle() {
      
      return this.source.ToSingle();
    }

    /// <summary>
    /// Maps the enum by its underlying type code: signed types up to 32 bits become an IntValue,
    /// unsigned ones up to 32 bits are read as uint and cast to int, so a uint enum holding
    /// 0xFFFFFFFF becomes -1, Int64 becomes a LongValue, and UInt64 is cast to long the same way.
    /// Any other code, such as Char or Boolean, throws InvalidOperationException.
    /// </summary>
    private static ValueAccessors.StackValue FromEnum(Enum value) {

      switch (value.GetTypeCode()) {

        case TypeCode.SByte:
        case TypeCode.Int16:
        case TypeCode.Int32:

          return (new ValueAccessors.IntValue(Convert.ToInt32(value)));

        case TypeCode.Byte:
        case TypeCode.UInt16:
        case TypeCode.UInt32:
          
          return (new ValueAccessors.IntValue((int)Convert.ToUInt32(value)));

        case TypeCode.Int64:
          
          return (new ValueAccessors.LongValue(Convert.ToInt64(value)));

        case TypeCode.UInt64:
          
          return (new ValueAccessors.LongValue((long)Convert.ToUInt64(value)));
      }

      throw (new InvalidOperationException());
    }

    /// <summary>
    /// Null is rejected with ArgumentException before the cast, and the cast throws
    /// InvalidCastException for a non-enum. enumValue keeps the typed enum for GetValue and
    /// GetValueType, while source carries its integer for the numeric conversions.
    /// </summary>
    public override void SetValue(Object value) {
      
      if (value == null) {
      
        throw (new ArgumentException());
      }

      this.enumValue = (Enum)value;

      this.source = FromEnum(this.enumValue);
    }

    public override int ToInt32() {

      return (this.source.ToInt32());
    }

    public override IntPtr GetIntPtr() {
      
      // Both branches of the conditional are long, so ToInt32's result is widened and the
      // IntPtr(long) constructor runs either way; on 32 bits the value came from ToInt32 and
      // therefore fits.
      return new IntPtr((IntPtr.Size == 4) ? this.ToInt32() : this.ToInt64());
    }

    public override Object GetValue() {
      
      return this.enumValue;
    }

    public override Byte ToByte() {

      return (this.source.ToByte());
    }

    private ValueAccessors.StackValue source;

    private System.Enum enumValue;
  }

  private sealed partial class MemoryValue
  : ValueAccessors.ValueAccessor {

    /// <summary>
    /// Each reader takes as many bytes at pointer as its result type needs, whatever type the
    /// memory was declared with; here eight bytes are read as a long and cast to ulong.
    /// </summary>
    public override ulong ToUInt64() {
      
      return (ulong)Marshal.ReadInt64(this.pointer);
    }

    public override short ToInt16() {
      
      return Marshal.ReadInt16(this.pointer);
    }

    /// <summary>
    /// The eight bytes are read as a long and turned back into bytes so BitConverter can view the
    /// same bit pattern as a double; 0x3FF0000000000000 read this way gives 1.0.
    /// </summary>
    public override double ToDouble() {
      
      return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(this.pointer)), 0);
    }

    public override ValueAccessors.StackValue Clone() {
      
      return new ValueAccessors.MemoryValue(this.pointer, this.type);
    }

    public override UIntPtr GetUIntPtr() {
      
      // On 32 bits the four bytes pass through uint before ulong, so 0xFFFFFFFF stays 4294967295
      // instead of being sign-extended; on 64 bits the eight bytes are cast from long to ulong.
      return new UIntPtr((ulong) ((IntPtr.Size == 4) ? (uint)Marshal.ReadInt32(this.pointer) : Marshal.ReadInt64(this.pointer)));
    }

    public override TypeCode GetTypeCode() {
      // Raw memory reports no type code, whatever type is stored there.
      return TypeCode.Empty;
    }

    public override ushort ToUInt16() {
      
      return (ushort)Marshal.ReadInt16(this.pointer);
    }

    public override float ToSingle() {

      // Four bytes are read as an int and viewed as a float, so 0x3F800000 gives 1.0f.
      return (BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(this.pointer)), 0));
    }

    public override long ToInt64() {
      
      return Marshal.ReadInt64(this.pointer);
    }

    public override Byte ToByte() {
      
      return Marshal.ReadByte(this.pointer);
    }

    public override sbyte ToSByte() {

      return (sbyte)Marshal.ReadByte(this.pointer);
    }

    public override IntPtr GetIntPtr() {
      
      return new IntPtr((IntPtr.Size == 4) ? Marshal.ReadInt32(this.pointer) : Marshal.ReadInt64(this.pointer));
    }

    public override int ToInt32() {
      
      return Marshal.ReadInt32(this.pointer);
    }

    public override Object GetValue() {
      
      // Only value types can be marshalled out of raw memory into a boxed copy. An enum is read
      // as its underlying integer, which Marshal takes and the enum type it rejects.
      if (this.type.IsValueType) {
        
        return Marshal.PtrToStructure(this.pointer, this.type.IsEnum ? Enum.GetUnderlyingType(this.type) : this.type);

      } else {

        throw (new System.InvalidOperationException());
      }
    }

    /// <summary>
    /// When the stored type is not a value type, the write width comes from the value's own runtime
    /// type: a byte or sbyte writes one byte, a char, short or ushort two, an int, uint or float
    /// four, and a long, ulong or double eight. Any other runtime type throws ArgumentException.
    /// </summary>
    public override void SetValue(Object value) {
      
      if (value == null) {

        throw (new ArgumentException());
      }
      
      // For value types Marshal.StructureToPtr runs with fDeleteOld true, which frees marshalled
      // sub-structures already at the address before writing, so that memory must already hold a
      // valid instance of the type.
      if (!this.type.IsValueType) {
        
        switch (System.Type.GetTypeCode(value.GetType())) {

          case TypeCode.SByte:
            
            // The byte cast keeps the sbyte's bits, so -1 is written as 0xFF.
            Marshal.WriteByte(this.pointer, (byte)System.Convert.ToSByte(value));
            
            break;

          case TypeCode.Byte:
            
            Marshal.WriteByte(this.pointer, System.Convert.ToByte(value));
            
            break;

          case TypeCode.Char:
            
            Marshal.WriteInt16(this.pointer, System.Convert.ToChar(value));
            
            break;

          case TypeCode.Int16:
            
            Marshal.WriteInt16(this.pointer, System.Convert.ToInt16(value));
            
            break;

          case TypeCode.UInt16:
            
            Marshal.WriteInt16(this.pointer, (short)System.Convert.ToUInt16(value));
            
            break;

          case TypeCode.Int32:
            
            Marshal.WriteInt32(this.pointer, System.Convert.ToInt32(value));
            
            break;

          case TypeCode.UInt32:
            
            Marshal.WriteInt32(this.pointer, (int)System.Convert.ToUInt32(value));
            
            break;

          case TypeCode.Int64:
            
            Marshal.WriteInt64(this.pointer, System.Convert.ToInt64(value));
            
            break;

          case TypeCode.UInt64:
            
            Marshal.WriteInt64(this.pointer, (long)System.Convert.ToUInt64(value));
            
            break;

          case TypeCode.Single:
            
            // A float's bits go through an int so WriteInt32 can store them; 1.0f is written as
            // 0x3F800000, which ToSingle reads back as 1.0f.
            Marshal.WriteInt32(this.pointer, (BitConverter.ToInt32(BitConverter.GetBytes(System.Convert.ToSingle(value)), 0)));
            
            break;

          case TypeCode.Double:
            
            Marshal.WriteInt64(this.pointer, BitConverter.ToInt64(BitConverter.GetBytes(System.Convert.ToDouble(value)), 0));

            break;

          default:
        
            throw (new ArgumentException());
        }

      } else {
        
        /* Write structure. */
        Marshal.StructureToPtr(value, this.pointer, true);
      }
    }

    public override uint ToUInt32() {
      
      return (uint)Marshal.ReadInt32(this.pointer);
    }

    public override char ToChar() {
      
      // Reads two bytes, the width of a UTF-16 char, matching the two-byte write SetValue uses for
      // a Char.
      return (char)Marshal.ReadInt16(this.pointer);
    }

    private IntPtr pointer;

    /// <summary>
    /// Decides in GetValue and SetValue whether the memory holds a struct; the numeric readers
    /// ignore it.
    /// </summary>
    private Type type;
  }

  private sealed partial class ExceptionClause {
    private int size;

    private int offset;

    private Byte kind;

    public Byte GetKind() {
      
      return (this.kind);
    }

    public int GetOffset() {
      
      return (this.offset);
    }

    public int GetSize() {
      
      return (this.size);
    }
  }

  private sealed partial class ExceptionClauseList {
    private List<ValueAccessors.ExceptionClause> entries;

    private int alignment;

    private int totalSize;

    public int GetTotalSize() {
      
      return (this.totalSize);
    }

    /// <summary>
    /// Returns the list itself, not a copy, so callers that add or remove entries change this
    /// object.
    /// </summary>
    public List<ValueAccessors.ExceptionClause> GetEntries() {
      
      return this.entries;
    }

    /// <summary>
    /// Appends a new clause in call order and keeps duplicates; neither totalSize nor alignment is
    /// changed by this call.
    /// </summary>
    public void AddEntry(Byte kind, int offset, int size) {
      
      this.entries.Add(new ValueAccessors.ExceptionClause(kind, offset, size));
    }
  }
}
