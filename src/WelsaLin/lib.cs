/*
 * Converts values to and from a big-endian byte stream, and keeps objects reachable by numeric
 * handle. The optional converter writes a one-byte presence tag before the inner value. Each
 * sequence converter writes an item count and then hands each item to the matching element
 * converter's INSTANCE, so Read, AllocationSize and Write of one converter must agree on layout
 * and order. AllocationSize lets a caller size a buffer before Write fills it. The handle map is
 * separate: it hands out rising ulong keys under a lock so objects can be found and removed from
 * any thread.
 */
namespace WelsaLin {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;using System.Diagnostics;using System.Reflection;using System.Globalization;using System.Threading;using System.Threading.Tasks;class FfiConverterOptionalTypeQueryResult: FfiConverterRustBuffer<QueryResult?> {
        /// <summary>
        /// Reads the tag byte first. Only a tag of 0 yields null; any other byte value counts as
        /// present, and the inner converter then reads from the bytes that follow.
        /// </summary>
        public override QueryResult? Read(BigEndianStream stream) {
            if (stream.ReadByte() == (byte)0) {
                return null;
            }
            // The tag has already been consumed here, so the inner reader starts exactly at the
            // value's first byte.
            return FfiConverterTypeQueryResult.INSTANCE.Read(stream);
        }

        /// <summary>
        /// Size is the tag byte plus, when present, the inner value's size. For example, an inner
        /// size of 20 gives 21, and null gives just 1.
        /// </summary>
        public override int AllocationSize(QueryResult? value) {
            if (value == null) {
                return 1;
            } else {
                return 1 + FfiConverterTypeQueryResult.INSTANCE.AllocationSize((QueryResult)value);
            }
        }

        /// <summary>
        /// Writes tag 0 alone for null, or tag 1 followed by the inner value, which is the layout
        /// Read expects.
        /// </summary>
        public override void Write(QueryResult? value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteByte(0);
            } else {
                // The tag must precede the value; writing them in the other order would make Read
                // treat the value's first byte as the tag.
                stream.WriteByte(1);
                FfiConverterTypeQueryResult.INSTANCE.Write((QueryResult)value, stream);
            }
        }

        /// <summary>
        /// Shared instance that callers use instead of constructing new converters.
        /// </summary>
        public static FfiConverterOptionalTypeQueryResult INSTANCE = new FfiConverterOptionalTypeQueryResult();
    }
/// <summary>
/// Handles byte arrays as a length-prefixed sequence: the count, then each byte through the
/// single-byte converter, one item at a time rather than as a bulk copy.
/// </summary>
class FfiConverterSequenceUInt8: FfiConverterRustBuffer<byte[]> {
        public override byte[] Read(BigEndianStream stream) {
            // The count is the prefix that Write puts down. It must be read before any item so the
            // loop knows how many items follow.
            var count = stream.ReadInt();
            // Zero items returns the shared empty array without allocating. A null written by
            // Write also comes back here as an empty array, not as null.
            if (count == 0) {
                return System.Array.Empty<byte>();
            }
            // The array is sized from the stream's count, so the number of items read equals the
            // number written.
            var array = new byte[count];
            // The element reader is taken once, outside the loop, and called once per item in
            // stream order.
            var readFn = FfiConverterUInt8.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(byte[] value) {
            var allocationSizeFn = FfiConverterUInt8.INSTANCE.AllocationSize;
            // Reserves four bytes for the count prefix, matching the WriteInt in Write.
            var sizeForLength = 4;
            // Null is sized as a bare count, consistent with Write emitting only a zero count for
            // it.
            if (value == null) {
                return sizeForLength;
            }
            // Per-item sizes are summed, so three items sized a, b and c give 4 + a + b + c.
            // LINQ's integer Sum is checked, so a total past int.MaxValue throws OverflowException
            // rather than wrapping.
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(byte[] value, BigEndianStream stream) {
            // Null is written as an empty sequence so the stream stays readable, but nullness is
            // not preserved across a round trip.
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            // Writes the actual length so that Read allocates exactly that many slots.
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterUInt8.INSTANCE.Write;
            // Items are written in array order, which is the order Read fills them back in.
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceUInt8 INSTANCE = new FfiConverterSequenceUInt8();
    }
/// <summary>
/// Uses the same count-then-items layout for column metadata. Each element's bytes come from the
/// column metadata converter, so this converter's sizes and output depend entirely on it.
/// </summary>
class FfiConverterSequenceTypeColumnMeta: FfiConverterRustBuffer<ColumnMeta[]> {
        public override ColumnMeta[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<ColumnMeta>();
            }
            var array = new ColumnMeta[count];
            Func<BigEndianStream, ColumnMeta> readFn = FfiConverterTypeColumnMeta.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(ColumnMeta[] value) {
            var allocationSizeFn = FfiConverterTypeColumnMeta.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(ColumnMeta[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeColumnMeta.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeColumnMeta INSTANCE = new FfiConverterSequenceTypeColumnMeta();
    }
/// <summary>
/// Topic state arrays use the same layout. An empty array and a null array both produce just the
/// zero count.
/// </summary>
class FfiConverterSequenceTypeMessageTopicState: FfiConverterRustBuffer<MessageTopicState[]> {
        public override MessageTopicState[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<MessageTopicState>();
            }
            var array = new MessageTopicState[count];
            var readFn = FfiConverterTypeMessageTopicState.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(MessageTopicState[] value) {
            var allocationSizeFn = FfiConverterTypeMessageTopicState.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(MessageTopicState[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeMessageTopicState.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeMessageTopicState INSTANCE = new FfiConverterSequenceTypeMessageTopicState();
    }
/// <summary>
/// Row arrays use the same layout, with each row sized and written by the row converter, so a
/// result costs 4 bytes plus the sum of its row sizes.
/// </summary>
class FfiConverterSequenceTypeRow: FfiConverterRustBuffer<Row[]> {
        public override Row[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<Row>();
            }
            var array = new Row[count];
            var readFn = FfiConverterTypeRow.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(Row[] value) {
            var allocationSizeFn = FfiConverterTypeRow.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(Row[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeRow.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeRow INSTANCE = new FfiConverterSequenceTypeRow();
    }
/// <summary>
/// Statement arrays follow the same count-then-items layout. Read and Write must stay in step with
/// the statement converter for every element.
/// </summary>
class FfiConverterSequenceTypeStatement: FfiConverterRustBuffer<Statement[]> {
        public override Statement[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<Statement>();
            }
            var array = new Statement[count];
            var readFn = FfiConverterTypeStatement.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(Statement[] value) {
            var allocationSizeFn = FfiConverterTypeStatement.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(Statement[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeStatement.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeStatement INSTANCE = new FfiConverterSequenceTypeStatement();
    }
/// <summary>
/// Statement result arrays use the same layout. A count of 0 on read returns the shared empty
/// array.
/// </summary>
class FfiConverterSequenceTypeStatementResult: FfiConverterRustBuffer<StatementResult[]> {
        public override StatementResult[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<StatementResult>();
            }
            var array = new StatementResult[count];
            var readFn = FfiConverterTypeStatementResult.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(StatementResult[] value) {
            var allocationSizeFn = FfiConverterTypeStatementResult.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(StatementResult[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeStatementResult.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeStatementResult INSTANCE = new FfiConverterSequenceTypeStatementResult();
    }
/// <summary>
/// Table column info arrays use the same layout and the same null-as-empty behaviour on write.
/// </summary>
class FfiConverterSequenceTypeTableColumnInfo: FfiConverterRustBuffer<TableColumnInfo[]> {
        public override TableColumnInfo[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<TableColumnInfo>();
            }
            var array = new TableColumnInfo[count];
            var readFn = FfiConverterTypeTableColumnInfo.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(TableColumnInfo[] value) {
            var allocationSizeFn = FfiConverterTypeTableColumnInfo.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(TableColumnInfo[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeTableColumnInfo.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeTableColumnInfo INSTANCE = new FfiConverterSequenceTypeTableColumnInfo();
    }
/// <summary>
/// Topic message arrays use the same layout. Items are read back in the order they were written.
/// </summary>
class FfiConverterSequenceTypeTopicMessage: FfiConverterRustBuffer<TopicMessage[]> {
        public override TopicMessage[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<TopicMessage>();
            }
            var array = new TopicMessage[count];
            var readFn = FfiConverterTypeTopicMessage.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(TopicMessage[] value) {
            var allocationSizeFn = FfiConverterTypeTopicMessage.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(TopicMessage[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeTopicMessage.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeTopicMessage INSTANCE = new FfiConverterSequenceTypeTopicMessage();
    }
/// <summary>
/// Value arrays use the same layout. Each element is handled by the value converter, so any size
/// mismatch there would shift every later item in the stream.
/// </summary>
class FfiConverterSequenceTypeValue: FfiConverterRustBuffer<Value[]> {
        public override Value[] Read(BigEndianStream stream) {
            var count = stream.ReadInt();
            if (count == 0) {
                return System.Array.Empty<Value>();
            }
            var array = new Value[count];
            var readFn = FfiConverterTypeValue.INSTANCE.Read;
            for (int i = 0; i < count; i++) {
                array[i] = readFn(stream);
            }
            return array;
        }

        public override int AllocationSize(Value[] value) {
            var allocationSizeFn = FfiConverterTypeValue.INSTANCE.AllocationSize;
            var sizeForLength = 4;
            if (value == null) {
                return sizeForLength;
            }
            var sizeForItems = value.Sum(item => allocationSizeFn(item));
            return sizeForLength + sizeForItems;
        }

        public override void Write(Value[] value, BigEndianStream stream) {
            if (value == null) {
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var writerFn = FfiConverterTypeValue.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }

        public static FfiConverterSequenceTypeValue INSTANCE = new FfiConverterSequenceTypeValue();
    }
/// <summary>
/// Maps ulong handles to objects so code can refer to an object by number. All access to the
/// dictionary and the counter goes through one lock.
/// </summary>
internal class ConcurrentHandleMap<T> {
        private Dictionary<ulong, T> map = new Dictionary<ulong, T>();
        /// <summary>
        /// A private lock object guards both the map and currentHandle, so issuing a handle and
        /// storing the object happen as one step.
        /// </summary>
        private object lock_ = new object();
        /// <summary>
        /// Holds the last handle issued. It starts at 0 and is incremented before use, so the first
        /// handle is 1 and 0 is never handed out.
        /// </summary>
        private ulong currentHandle = 0;

        /// <summary>
        /// Each call issues a new handle, even for an object already present. For example,
        /// inserting the same object twice yields handles 1 and 2.
        /// </summary>
        public ulong Insert(T obj) {
            lock (lock_) {
                // The counter only rises, so handles that were removed are not reused by later
                // inserts.
                currentHandle += 1;
                map[currentHandle] = obj;
                return currentHandle;
            }
        }

        /// <summary>
        /// Returns false with a default result when the handle is absent, and leaves the entry in
        /// place.
        /// </summary>
        public bool TryGet(ulong handle, out T result) {
            lock (lock_) {
                return map.TryGetValue(handle, out result);
            }
        }

        /// <summary>
        /// Unlike TryGet, this treats a missing handle as an internal error and throws
        /// InternalException instead of returning false.
        /// </summary>
        public T Get(ulong handle) {
            if (TryGet(handle, out var result)) {
                return result;
            } else {
                throw new InternalException("No callback in handlemap; this is a Uniffi bug");
            }
        }

        /// <summary>
        /// Removes and discards the stored object, and returns whether the handle was present.
        /// </summary>
        public bool Remove(ulong handle) {
            return Remove(handle, out var result);
        }

        public bool Remove(ulong handle, out T result) {
            lock (lock_) {
                // Lookup and delete happen under the same lock, so if two threads remove the same
                // handle, only one gets true and the object.
                if (map.TryGetValue(handle, out result)) {
                    map.Remove(handle);
                    return true;
                }
                return false;
            }
        }
    }
}
