/*
 * Models pointers, boxed structs, arrays and by-reference accessors as stack values for an
 * interpreter-style evaluator. Pointer arithmetic and comparison pick a 32- or 64-bit path from
 * the process pointer size, operate on raw address integers and re-box results as reflection
 * Pointers. Accessors forward reads and writes to a place they reach (an inner value, a field of
 * an owner, or a pair kept in step). FencedValue wraps any value so each read is followed by a
 * full memory barrier and each write is preceded by one.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class ValueAccessors
{
    private sealed partial class PointerValue : TypedValue
    {
        // Compares two values of which at least one is a pointer: 1 = equal, 2 = less, 64 = greater.
        public static StackValue Compare(StackValue left, StackValue right, bool isUnsigned) {
            // The caller must pass at least one PointerValue; otherwise the cast on the right
            // operand throws InvalidCastException.
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            int flags;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                // Signedness changes the result for high addresses: on 32-bit, l = 0x80000000 and
                // r = 1 give 64 unsigned but 2 signed, since l reads as int.MinValue.
                if (isUnsigned) {
                    uint l = left.ToUInt32();
                    uint r = right.ToUInt32();
                    // After the equality test, l <= r can only mean strictly less.
                    flags = l == r ? 1 : (l <= r ? 2 : 64);
                } else {
                    int l = left.ToInt32();
                    int r = right.ToInt32();
                    flags = l == r ? 1 : (l <= r ? 2 : 64);
                }
            } else {
                if (isUnsigned) {
                    ulong l = left.ToUInt64();
                    ulong r = right.ToUInt64();
                    flags = l == r ? 1 : (l <= r ? 2 : 64);
                } else {
                    long l = left.ToInt64();
                    long r = right.ToInt64();
                    flags = l == r ? 1 : (l <= r ? 2 : 64);
                }
            }
            return new IntValue(flags);
        }

        public override sbyte ToSByte() {
            return innerValue.ToSByte();
        }

        public override short ToInt16() {
            return innerValue.ToInt16();
        }

        /// <summary>
        /// Adds the raw address integers with no scaling by element size, so adding 4 to an int
        /// pointer moves one element, not four.
        /// </summary>
        public static unsafe StackValue AddPointer(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned) {
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                int sum;
                if (isUnsigned) {
                    uint l = left.ToUInt32();
                    uint r = right.ToUInt32();
                    // Only the addition is checked; the cast back to int reinterprets bits, so
                    // 0xFFFFFFF0 + 0x20 unsigned gives 0x10 unchecked and OverflowException
                    // checked.
                    sum = (int)(checkOverflow ? checked(l + r) : l + r);
                } else {
                    int l = left.ToInt32();
                    int r = right.ToInt32();
                    sum = checkOverflow ? checked(l + r) : l + r;
                }
                address = new IntPtr(sum);
            } else {
                long sum;
                if (isUnsigned) {
                    ulong l = left.ToUInt64();
                    ulong r = right.ToUInt64();
                    sum = (long)(checkOverflow ? checked(l + r) : l + r);
                } else {
                    long l = left.ToInt64();
                    long r = right.ToInt64();
                    sum = checkOverflow ? checked(l + r) : l + r;
                }
                address = new IntPtr(sum);
            }
            // The new pointer keeps the pointer operand's GetValueType, whichever side it came
            // from.
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerValue(boxed, pointer.GetValueType());
        }

        public override UIntPtr AsUIntPtr() {
            return innerValue.AsUIntPtr();
        }

        /// <summary>
        /// Every pointer operation here branches on this code, so the arithmetic width always
        /// matches IntPtr.Size.
        /// </summary>
        public override TypeCode GetTypeCode() {
            return IntPtr.Size != 4 ? TypeCode.UInt64 : TypeCode.UInt32;
        }

        public override float ToSingle() {
            return innerValue.ToSingle();
        }

        public override byte ToByte() {
            return innerValue.ToByte();
        }

        public override IntPtr AsIntPtr() {
            return innerValue.AsIntPtr();
        }

        /// <summary>
        /// Turns a boxed reflection Pointer into an integer holding its address, so the To*
        /// conversions on PointerValue read that address; null maps to address zero.
        /// </summary>
        private static unsafe StackValue WrapObject(object value) {
            IntPtr address;
            if (value != null)
                address = new IntPtr(Pointer.Unbox(value));
            else
                address = IntPtr.Zero;
            // A 4-byte process yields an IntValue and any other size a LongValue, matching the
            // width GetTypeCode reports.
            if (IntPtr.Size == 4) {
                return new IntValue(address.ToInt32());
            }
            return new LongValue(address.ToInt64());
        }

        /// <summary>
        /// Subtraction mirrors AddPointer: raw integer difference, unscaled, with only the
        /// subtraction itself checked when checkOverflow is set.
        /// </summary>
        public static unsafe StackValue SubtractPointer(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned) {
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                int difference;
                if (isUnsigned) {
                    uint l = left.ToUInt32();
                    uint r = right.ToUInt32();
                    difference = (int)(checkOverflow ? checked(l - r) : l - r);
                } else {
                    int l = left.ToInt32();
                    int r = right.ToInt32();
                    difference = checkOverflow ? checked(l - r) : l - r;
                }
                address = new IntPtr(difference);
            } else {
                long difference;
                if (isUnsigned) {
                    ulong l = left.ToUInt64();
                    ulong r = right.ToUInt64();
                    difference = (long)(checkOverflow ? checked(l - r) : l - r);
                } else {
                    long l = left.ToInt64();
                    long r = right.ToInt64();
                    difference = checkOverflow ? checked(l - r) : l - r;
                }
                address = new IntPtr(difference);
            }
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerValue(boxed, pointer.GetValueType());
        }

        public PointerValue(object value, Type type) {
            this.rawValue = value;
            this.targetType = type;
            // The address is captured once here, so later conversions read this cached integer
            // rather than unboxing again.
            this.innerValue = WrapObject(value);
        }
    }

    private sealed partial class StructValue : TypedValue
    {
        private object target;

        /// <summary>
        /// Builds a new box of the same struct type and copies every instance field, public and
        /// non-public, into it; reference-type fields still point at the same objects, so the copy
        /// is shallow.
        /// </summary>
        public override StackValue Clone() {
            object clone;
            if (target == null) {
                clone = null;
            } else {
                Type type = target.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // For a value type this yields a boxed default instance; SetValue on a FieldInfo
                // then mutates that box in place, giving the clone storage independent of the
                // original.
                clone = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++) {
                    FieldInfo field = fields[i];
                    field.SetValue(clone, field.GetValue(target));
                }
            }
            return new StructValue(clone);
        }

        public override object GetValue() {
            return target;
        }

        public override void SetValue(object value) {
            // Accepts null or any boxed value type; a reference-type object raises
            // ArgumentException and leaves target unchanged.
            if (value != null && !(value is ValueType)) {
                throw new ArgumentException();
            }
            target = value;
        }
    }

    private sealed class ArrayValue : TypedValue
    {
        private Array array;

        public override StackValue Clone() {
            // Only the wrapper is new; both values hold the same array, so element writes through
            // one are visible through the other.
            return new ArrayValue(array);
        }

        public override bool ToBoolean() {
            return array != null;
        }

        /// <summary>
        /// Reports typeof(Array) whatever the element type or rank.
        /// </summary>
        public override Type GetValueType() {
            return typeof(Array);
        }

        public override object GetValue() {
            return array;
        }

        public override void SetValue(object value) {
            // A non-array argument throws InvalidCastException from the cast; null is stored as
            // is.
            array = (Array)value;
        }

        public ArrayValue(Array array) {
            this.array = array;
        }
    }

    /// <summary>
    /// Accessors read and write the place they reach; IsAccessor tells them from plain values.
    /// </summary>
    private abstract class ValueAccessor : TypedValue
    {
        protected ValueAccessor() {
        }

        public override bool IsAccessor() {
            return true;
        }
    }

    private sealed partial class ByRefAccessor : ValueAccessor
    {
        private StackValue inner;

        /// <summary>
        /// Every member forwards to inner, so a ByRefAccessor adds indirection but no storage of
        /// its own.
        /// </summary>
        public override void SetField(FieldInfo field, object value) {
            inner.SetField(field, value);
        }

        public override void SetValue(object value) {
            inner.SetValue(value);
        }

        public override StackValue Clone() {
            // The clone refers to the same inner value, so writes through either reach one place.
            return new ByRefAccessor(inner);
        }

        public override object GetValue() {
            return inner.GetValue();
        }

        public override Type GetValueType() {
            return inner.GetValueType();
        }

        public override bool ToBoolean() {
            // Tests whether the accessor has an inner value, not the truth of the value it
            // reaches.
            return inner != null;
        }
    }

    private sealed class FencedValue : TypedValue
    {
        private StackValue target;

        /// <summary>
        /// Reads call the target first and fence after; writes fence first and then write, keeping
        /// each access ordered with the barrier.
        /// </summary>
        public FencedValue(StackValue target) {
            this.target = target;
        }

        public override double ToDouble() {
            double result = target.ToDouble();
            Thread.MemoryBarrier();
            return result;
        }

        public override ushort ToUInt16() {
            ushort result = target.ToUInt16();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Type queries and IsAccessor pass straight through with no fence.
        /// </summary>
        public override TypeCode GetTypeCode() {
            return target.GetTypeCode();
        }

        public override ulong ToUInt64() {
            ulong result = target.ToUInt64();
            Thread.MemoryBarrier();
            return result;
        }

        public override uint ToUInt32() {
            uint result = target.ToUInt32();
            Thread.MemoryBarrier();
            return result;
        }

        public override void SetField(FieldInfo field, object value) {
            // The barrier comes before the write so earlier memory operations complete before the
            // field changes.
            Thread.MemoryBarrier();
            target.SetField(field, value);
        }

        public override long ToInt64() {
            long result = target.ToInt64();
            Thread.MemoryBarrier();
            return result;
        }

        public override int ToInt32() {
            int result = target.ToInt32();
            Thread.MemoryBarrier();
            return result;
        }

        public override short ToInt16() {
            short result = target.ToInt16();
            Thread.MemoryBarrier();
            return result;
        }

        public override float ToSingle() {
            float result = target.ToSingle();
            Thread.MemoryBarrier();
            return result;
        }

        public override sbyte ToSByte() {
            sbyte result = target.ToSByte();
            Thread.MemoryBarrier();
            return result;
        }

        public override bool ToBoolean() {
            bool result = target.ToBoolean();
            Thread.MemoryBarrier();
            return result;
        }

        public override void SetValue(object value) {
            Thread.MemoryBarrier();
            target.SetValue(value);
        }

        public override TypedValue AsTypedValue() {
            // Returns the wrapper itself rather than the target, so callers that take this typed
            // view still go through the fences.
            return this;
        }

        public override object GetValue() {
            object result = target.GetValue();
            Thread.MemoryBarrier();
            return result;
        }

        public override bool IsAccessor() {
            return target.IsAccessor();
        }

        public override byte ToByte() {
            byte result = target.ToByte();
            Thread.MemoryBarrier();
            return result;
        }

        public override Type GetValueType() {
            return target.GetValueType();
        }

        public override StackValue Clone() {
            // A fenced value cannot be copied; any caller that clones stack values must expect
            // InvalidOperationException here.
            throw new InvalidOperationException();
        }
    }

    private sealed partial class DualValue : ValueAccessor
    {
        private StackValue first;
        private StackValue second;

        /// <summary>
        /// Reads, type queries and truth all come from second; first is only ever written.
        /// </summary>
        public override bool ToBoolean() {
            return second != null;
        }

        public override void SetValue(object value) {
            // Second is written first and then its stored value is read back into first, so first
            // gets whatever second kept after its own conversion; swapping the two steps would
            // copy the old value.
            second.SetValue(value);
            first.SetValue(second.GetValue());
        }

        public override object GetValue() {
            return second.GetValue();
        }

        public override Type GetValueType() {
            return second.GetValueType();
        }

        public override StackValue Clone() {
            // The clone holds the same two underlying values rather than copies of them.
            return new DualValue(second, first);
        }
    }

    private sealed partial class FieldAccessor : ValueAccessor
    {
        private StackValue owner;
        private FieldInfo fieldInfo;

        public override Type GetValueType() {
            // Reports the declared field type, not the runtime type of the value currently stored.
            return fieldInfo.FieldType;
        }

        public override void SetValue(object value) {
            // The write goes through the owner's SetField, so the owner decides how it lands, for
            // instance with a barrier first when the owner is a FencedValue.
            owner.SetField(fieldInfo, value);
        }

        public override StackValue Clone() {
            // The clone shares the owner, so writes through either accessor reach the same object.
            return new FieldAccessor(fieldInfo, owner);
        }
    }
}
