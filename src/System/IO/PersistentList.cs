/*
 * Stores byte or string payloads as numbered fixed-size records in one file and enumerates the
 * live ones in the order they were linked. The file is a 24-byte header of six little-endian uints
 * followed by slots of SizeOfRecord bytes. Slot numbers start at 1, and 0 means none. The
 * previous/next fields link slots into two doubly linked chains: one for live data and one for
 * free slots that Add reuses. Each public operation wraps its work in Connect and Disconnect,
 * which load the header on the outermost call and write it back on the last. The enumerator locks
 * its current record, so Remove then only marks that record deleted.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.IO
{
	public class PersistentList: IEnumerable<uint>
	{
		/// <summary>
		/// Record number 0 is the null link: ReadRecord returns a blank record for it and
		/// WriteRecord ignores it, so chain code can touch missing neighbours without checks.
		/// </summary>
		private const uint NoRecord = 0;
		/// <summary>
		/// Six uint fields of 4 bytes each: signature, record count, first and last data record,
		/// first and last free record.
		/// </summary>
		private const uint SizeOfHeader = 24;
		/// <summary>
		/// Four uint fields per slot come before the payload: previous, next, flags and data size.
		/// </summary>
		private const uint SizeOfRecordHeader = 16;
		
		/// <summary>
		/// In-memory copy of the file header, reloaded on each outermost Connect and written back
		/// by the last Disconnect.
		/// </summary>
		private PersistentList.Header _header = new PersistentList.Header();
		private Stream _stream;
		private string _fileName;
		/// <summary>
		/// Fixed payload capacity of every slot. It is also folded into the signature, so a file
		/// must be opened with the same value it was created with.
		/// </summary>
		private uint _maxDataSize;
		/// <summary>
		/// Nesting depth of Connect calls; the file is open only while this is above zero.
		/// </summary>
		private int _connectCount;

		public IEnumerator<uint> GetEnumerator()
		{
			return new PersistentList.Enumerator(this);
		}
		
		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return new PersistentList.Enumerator(this);
		}

		private uint HeaderSignature
		{
			get
			{
				// Puts a fixed constant in the upper 16 bits and the slot payload size in the
				// lower bits. Connect rejects a file whose stored value differs.
				return Convert.ToUInt32(0xA3B0) << 16 | _maxDataSize;
			}
		}
		
		private uint SizeOfRecord
		{
			get
			{
				// Slot size on disk; for example, a maxDataSize of 100 gives 116-byte slots.
				return SizeOfRecordHeader + _maxDataSize;
			}
		}
		
		private class RecordFlags
		{
			/// <summary>
			/// Bits 0 to 2 hold these markers, and bits 8 to 23 hold the lock count.
			/// </summary>
			public const uint Deleted = 1 << 0;
			public const uint ContainsStringData = 1 << 1;
			public const uint Locked = 1 << 2;
			
			/// <summary>
			/// Extracts the 16-bit lock count stored at bits 8 to 23.
			/// </summary>
			public static uint GetLockCount(uint flags)
			{
				return (flags >> 8) & 0xffff;
			}
			
			public static void SetLockCount(ref uint flags, uint value)
			{
				// The mask keeps bits 0 to 7 and 24 to 31 and clears the old count before the new
				// one is ORed in at bit 8.
				flags = (flags & 0xff0000ff) | (value << 8);
			}
			
			public static void SetBit(ref uint flags, uint bitMask, bool value)
            {
				if (value)
					flags |= bitMask;
				else
					flags &= ~bitMask;
			}
			
			public static bool GetBit(uint flags, uint bitMask)
			{
				if (((uint)flags & (uint)bitMask) == 0)
					return false;
				else
					return true;
			}
		}
		
		public PersistentList(string fileName, uint maxDataSize)
		{
			_fileName = Path.GetFullPath(fileName);
			_maxDataSize = maxDataSize;
		}
														
		private void SeekToHeader()
		{
			_stream.Position = 0;
		}
		
		private void SeekToRecord(uint recordNumber)
		{
			// Record numbers are 1-based: with 116-byte slots, record 3 starts at 24 + 2 × 116 =
			// 256.
			long pos = SizeOfHeader + (long)(recordNumber - 1) * (long)SizeOfRecord;
			// Seeking to a slot past the end grows the file first, so a new record can be written
			// at that position.
			if (pos > _stream.Length)
				_stream.SetLength(pos);
			_stream.Position = pos;
		}
		
		/// <summary>
		/// Fields are read in on-disk order. The record number is not stored on disk; it is taken
		/// from the argument. With readData false, or a DataSize of 0, Data stays null.
		/// </summary>
		private PersistentList.Record ReadRecord(uint recordNumber, bool readData)
		{
			PersistentList.Record buffer = new PersistentList.Record();
			if (recordNumber != NoRecord)
			{
				SeekToRecord(recordNumber);
				buffer.RecordNumber = recordNumber;
				Read(out buffer.PreviousRecordNumber);
				Read(out buffer.NextRecordNumber);
				Read(out buffer.Flags);
				Read(out buffer.DataSize);
				if (readData && (buffer.DataSize > 0))
				{
					buffer.Data = new byte[(int)buffer.DataSize];
					Read(buffer.Data, buffer.DataSize);
				}
			}
			return buffer;
		}
		
		/// <summary>
		/// Slot 0 counts as deleted, so an enumerator never stops on it.
		/// </summary>
		private bool IsDeleted(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return true;
			return PersistentList.RecordFlags.GetBit(ReadRecord(recordNumber, false).Flags, PersistentList.RecordFlags.Deleted);
		}
		
		/// <summary>
		/// Raises the lock count stored in the file. A held lock keeps a removed record on the data
		/// chain, so its next link stays usable. Each call opens its own connection, which nests
		/// inside an outer one if there is one.
		/// </summary>
		private void LockRecord(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return;
			Connect();
			try
			{
				var record = ReadRecord(recordNumber, false);
				PersistentList.RecordFlags.SetLockCount(ref record.Flags, PersistentList.RecordFlags.GetLockCount(record.Flags) + 1);
				PersistentList.RecordFlags.SetBit(ref record.Flags, PersistentList.RecordFlags.Locked, true);
				WriteRecord(ref record, false);
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// Lowers the count only if the Locked bit is set. When the count reaches zero and the
		/// record was removed in the meantime, this is where it finally leaves the data chain and
		/// joins the free chain.
		/// </summary>
		private void UnLockRecord(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return;
			Connect();
			try
			{
				var record = ReadRecord(recordNumber, false);
				if (PersistentList.RecordFlags.GetBit(record.Flags, PersistentList.RecordFlags.Locked))
				{
					uint count = PersistentList.RecordFlags.GetLockCount(record.Flags) - 1;
					PersistentList.RecordFlags.SetLockCount(ref record.Flags, count);
					if (count == 0)
					{
						PersistentList.RecordFlags.SetBit(ref record.Flags, PersistentList.RecordFlags.Locked, false);
						if (PersistentList.RecordFlags.GetBit(record.Flags, PersistentList.RecordFlags.Deleted))
						{
							InternalRemoveFromChain(ref record, ref _header.FirstDataRecord, ref _header.LastDataRecord);
							InternalAddToChain(ref record, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
						}
					}
					WriteRecord(ref record, false);
				}
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// With writeData false, only the link and flag fields are written, and the stored size and
		/// payload stay as they were. This is how flag and chain updates avoid rewriting data.
		/// </summary>
		private void WriteRecord(ref PersistentList.Record buffer, bool writeData)
		{
			if (buffer.RecordNumber != NoRecord)
			{
				SeekToRecord(buffer.RecordNumber);
				Write(buffer.PreviousRecordNumber);
				Write(buffer.NextRecordNumber);
				Write(buffer.Flags);
				if (writeData)
				{
					Write(buffer.DataSize);
					if (buffer.DataSize > 0)
						Write(buffer.Data, buffer.DataSize);
				}
			}
		}
		
		public uint Add(byte[] data)
		{
			// Raw byte records carry no flags; NoRecord serves here as the zero flag value.
			return InternalAdd(data, NoRecord);
		}
		
		/// <summary>
		/// Strings are stored as UTF-16 little-endian bytes and tagged, so GetDataAsString can tell
		/// them apart from raw byte records. A null string is stored with zero length.
		/// </summary>
		public uint Add(string data)
		{
			if (data == null)
				return InternalAdd(null, PersistentList.RecordFlags.ContainsStringData);
			else
				return InternalAdd(System.Text.Encoding.Unicode.GetBytes(data), PersistentList.RecordFlags.ContainsStringData);
		}
		
		public byte[] GetData(uint recordNumber)
		{
			uint flags;
			return InternalGetData(recordNumber, out flags);
		}
		
		public string GetDataAsString(uint recordNumber)
		{
			uint flags;
			byte[] data = InternalGetData(recordNumber, out flags);
			// Returns null for records added through Add(byte[]), and also for empty strings,
			// because zero-length data is read back as null.
			if ((data != null) && PersistentList.RecordFlags.GetBit(flags, PersistentList.RecordFlags.ContainsStringData))
				return System.Text.Encoding.Unicode.GetString(data);
			else
				return null;
		}
		
		/// <summary>
		/// Returns null for 0, for numbers beyond RecordCount, for deleted records and for empty
		/// payloads. flags stays 0 unless the record is live.
		/// </summary>
		private byte[] InternalGetData(uint recordNumber, out uint flags)
		{
			flags = NoRecord;
			if (recordNumber == NoRecord)
				return null;
			Connect();
			try
			{
				if (recordNumber > _header.RecordCount)
				    return null;
				var record = ReadRecord(recordNumber, true);
			    if (PersistentList.RecordFlags.GetBit(record.Flags, PersistentList.RecordFlags.Deleted))
				    return null;
				else
				{
					flags = record.Flags;
					return record.Data;
				}
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// Returns true only when a live record is newly marked deleted; an already deleted or
		/// out-of-range number gives false.
		/// </summary>
		public bool Remove(uint recordNumber)
		{
			if (recordNumber == NoRecord)
				return false;
			Connect();
			try
			{
				if (recordNumber > _header.RecordCount)
				    return false;
				var record = ReadRecord(recordNumber, false);
				if (!PersistentList.RecordFlags.GetBit(record.Flags, PersistentList.RecordFlags.Deleted))
				{
					PersistentList.RecordFlags.SetBit(ref record.Flags, PersistentList.RecordFlags.Deleted, true);
					// A locked record stays linked for the enumerator standing on it, and
					// UnLockRecord moves it once the last lock is released.
					if (!PersistentList.RecordFlags.GetBit(record.Flags, PersistentList.RecordFlags.Locked))
					{
						InternalRemoveFromChain(ref record, ref _header.FirstDataRecord, ref _header.LastDataRecord);
						InternalAddToChain(ref record, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
					}
					WriteRecord(ref record, false);
					return true;
				}
				return false;
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// Unlinks by pointing the two neighbours at each other and moves head or tail if the item
		/// sat at an end. The item's own links are left unchanged for the caller to overwrite.
		/// </summary>
		private void InternalRemoveFromChain(ref PersistentList.Record item, ref uint head, ref uint tail)
		{
			var previousItem = ReadRecord(item.PreviousRecordNumber, false);
			var nextItem = ReadRecord(item.NextRecordNumber, false);
			previousItem.NextRecordNumber = item.NextRecordNumber;
			nextItem.PreviousRecordNumber = item.PreviousRecordNumber;
			WriteRecord(ref previousItem, false);
			WriteRecord(ref nextItem, false);
			if (head == item.RecordNumber)
				head = item.NextRecordNumber;
			if (tail == item.RecordNumber)
				tail = item.PreviousRecordNumber;
		}

		/// <summary>
		/// Appends at the tail and sets the item's links in memory only, so the caller must write
		/// the item afterwards. An empty chain (tail 0) makes the item both head and tail.
		/// </summary>
		private void InternalAddToChain(ref PersistentList.Record item, ref uint head, ref uint tail)
		{
			if (tail == NoRecord)
			{
				item.PreviousRecordNumber = NoRecord;
				item.NextRecordNumber = NoRecord;
				head = item.RecordNumber;
				tail = item.RecordNumber;
			}
			else
			{
				var lastItem = ReadRecord(tail, false);
				lastItem.NextRecordNumber = item.RecordNumber;
				item.PreviousRecordNumber = lastItem.RecordNumber;
				WriteRecord(ref lastItem, false);
				item.NextRecordNumber = NoRecord;
				tail = item.RecordNumber;
			}
		}
		
		private uint InternalAdd(byte[] data, uint flags)
		{
			// Checked before connecting, so an oversized payload leaves the file untouched.
			if ((data != null) && (data.Length > (long)_maxDataSize))
				throw new ArgumentOutOfRangeException();
			
			Connect();
			try
			{
				PersistentList.Record buffer = new PersistentList.Record();
				if (data == null)
					buffer.DataSize = 0;
				else
				{
					buffer.DataSize = (uint)data.Length;
					buffer.Data = data;
				}
				// The new flags replace whatever the reused slot held, which clears Deleted,
				// Locked and the lock count.
				buffer.Flags = flags;
	
				// With an empty free chain, the slot after the last used one is taken. Otherwise
				// the head of the free chain is reused: after removing records 2 and then 5, the
				// next Add gets 2.
				if (_header.LastFreeRecord == NoRecord)
				{
					buffer.RecordNumber = 1 + _header.RecordCount;
					_header.RecordCount++;
				}
				else
				{
					PersistentList.Record freeBuffer = ReadRecord(_header.FirstFreeRecord, false);
				    InternalRemoveFromChain(ref freeBuffer, ref _header.FirstFreeRecord, ref _header.LastFreeRecord);
					buffer.RecordNumber = freeBuffer.RecordNumber;
				}
				InternalAddToChain(ref buffer, ref _header.FirstDataRecord, ref _header.LastDataRecord);
				// Written last with its data, after InternalAddToChain has set its links.
				WriteRecord(ref buffer, true);
				buffer.Data = null;
				return buffer.RecordNumber;
			}
			finally
			{
				Disconnect();
			}
		}
		
		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than requested.
		/// </summary>
		private void Read(byte[] buffer, uint count)
		{
			int bytesToRead = ((int)count);
			int offset = 0;
			do
			{
				int bytesRead = _stream.Read(buffer, offset, bytesToRead);
				bytesToRead -= bytesRead;
				offset += bytesRead;
			} while (bytesToRead > 0);
		}
		
		private byte ReadByte()
		{
			return (byte)_stream.ReadByte();
		}
		
		private void Read(out byte buffer)
		{
			buffer = ReadByte();
		}
		
		/// <summary>
		/// Little-endian: the first byte read is the lowest.
		/// </summary>
		private void Read(out uint buffer)
		{
			buffer = 0;
			int shift = 0;
			int count = 0;
			do
			{
				buffer |= (uint)(ReadByte()) << shift;
				count++; shift += 8;
			} while (count < 4);
		}
		
		/// <summary>
		/// Low 32-bit word first, then the high word.
		/// </summary>
		private void Read(out ulong buffer)
		{
			uint local;
			Read(out local);
			buffer = local;
			Read(out local);
			buffer |= (ulong)local << 32;
		}
		
		private void Write(byte[] buffer, uint count)
		{
			_stream.Write(buffer, 0, (int)count);
		}
		
		private void Write(byte value)
		{
			_stream.WriteByte(value);
		}
		
		/// <summary>
		/// Little-endian with the lowest byte first, matching Read(out uint).
		/// </summary>
		private void Write(uint value)
		{
			int count = 0;
			do
			{
				_stream.WriteByte(Convert.ToByte(value & 0xff));
				value >>= 8; count++;
			} while (count < 4);
		}
		
		private void Write(ulong value)
		{
			Write(Convert.ToUInt32(value & 0xffffffff));
			Write(Convert.ToUInt32(value >> 32));
		}
		
		/// <summary>
		/// The field order must match the reads in Connect.
		/// </summary>
		private void WriteHeader()
		{
			SeekToHeader();
			Write(_header.Signature);
			Write(_header.RecordCount);
			Write(_header.FirstDataRecord);
			Write(_header.LastDataRecord);
			Write(_header.FirstFreeRecord);
			Write(_header.LastFreeRecord);
		}
		
		/// <summary>
		/// Only the outermost call opens the file. Nested calls just raise the count, so they share
		/// one stream and one header copy.
		/// </summary>
		private void Connect()
		{
			if (_connectCount > 0)
			{
				_connectCount++;
				return;
			}
			_stream = new System.IO.FileStream(_fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
			try
			{
				// An empty file gets a fresh in-memory header, which reaches disk when the last
				// Disconnect writes it.
				if (_stream.Length == 0)
				{
					_header = new PersistentList.Header();
					_header.RecordCount = 0;
					_header.FirstDataRecord = NoRecord;
					_header.LastDataRecord = NoRecord;
					_header.FirstFreeRecord = NoRecord;
					_header.LastFreeRecord = NoRecord;
					_header.Signature = HeaderSignature;
				}
				else
				{
					Read(out _header.Signature);
					if (_header.Signature != HeaderSignature)
						throw new System.NotSupportedException();
					Read(out _header.RecordCount);
					Read(out _header.FirstDataRecord);
					Read(out _header.LastDataRecord);
					Read(out _header.FirstFreeRecord);
					Read(out _header.LastFreeRecord);
				}
			}
			catch
			{
				// On a failed open the stream is released and the count stays unchanged, so the
				// next Connect tries again.
				_stream.Dispose();
				_stream = null;
				throw;
			}
			_connectCount++;
		}
		
		/// <summary>
		/// The header is written back only when the last nested connection ends, so all changes
		/// made under one outer Connect are saved together.
		/// </summary>
		private void Disconnect()
		{
			_connectCount--;
			if ((_connectCount <= 0) && (_stream != null))
			{
				WriteHeader();
				_stream.Dispose();
				_stream = null;
			}
		}

		private struct Header
		{
			public uint Signature;
			public uint RecordCount;
			public uint FirstDataRecord;
			public uint LastDataRecord;
			public uint FirstFreeRecord;
			public uint LastFreeRecord;
		}
		
		/// <summary>
		/// Holds a lock on the record it currently stands on until Dispose or Reset releases it.
		/// Until then, a record removed under it stays on the data chain.
		/// </summary>
		private class Enumerator: IEnumerator<uint>
		{
			private uint _current;
			private PersistentList _container;
			
			internal Enumerator(PersistentList container)
			{
				_container = container;
				Reset();
			}
			
			public uint Current 
			{
				get { return _current; }
			}

			object IEnumerator.Current
			{
				get { return _current; }
			}
			
			public void Dispose()
			{
				_container.UnLockRecord(_current);
				_current = NoRecord;
			}
			
			/// <summary>
			/// The first call goes to the head of the data chain; later calls follow the current
			/// record's next link. That link is read before the old record is unlocked, because
			/// unlocking a removed record can move it to the free chain. The loop skips records
			/// that are marked deleted but still linked because they are locked. At the end it
			/// returns false and keeps the last record locked.
			/// </summary>
			public bool MoveNext()
			{
				// Outer connection, so the nested lock, unlock and read calls share one open file.
				_container.Connect();
				try
				{
					do
					{
						uint nextRecord;
						if (_current == NoRecord)
						{
							nextRecord = _container._header.FirstDataRecord;
							if (nextRecord == NoRecord)
								return false;
							_container.UnLockRecord(_current);
							_current = nextRecord;
							_container.LockRecord(_current);
						}
						else
						{
							var record = _container.ReadRecord(_current, false);
							nextRecord = record.NextRecordNumber;
							if (nextRecord == NoRecord)
								return false;
							_container.UnLockRecord(_current);
							_current = nextRecord;
							_container.LockRecord(_current);
						}
					} while (_container.IsDeleted(_current));
					return true;
				}
				finally
				{
					_container.Disconnect();
				}
			}
			
			public void Reset()
			{
				_container.UnLockRecord(_current);
				_current = NoRecord;
			}
		}

		private struct Record
		{
			public uint RecordNumber;
			public uint PreviousRecordNumber;
			public uint NextRecordNumber;
			public uint Flags;
			public uint DataSize;
			public byte[] Data;
		}
	}
}
