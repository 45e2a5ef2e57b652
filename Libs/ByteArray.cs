using System;
using System.Text;

namespace Libs.Utils
{
	/// <summary>
	/// A growable byte buffer. Writes go at position and grow the buffer by growSize as needed; reads may run
	/// to the end of the buffer.
	/// </summary>
	public class ByteArray : IDisposable
	{
		public enum EndianEnum
		{
			Big,
			Little
		}

		private byte[] _bytes;
		private int _growSize;
		private EndianEnum _endian;

		public ByteArray(int capacity, int growSize) : this(new byte[capacity], 0, growSize, EndianEnum.Big)
		{
		}

		/// <summary>
		/// Wraps bytes as they are, with length bytes already written and position at length.
		/// </summary>
		public ByteArray(byte[] bytes, int length, int growSize, EndianEnum endian)
		{
			_bytes = bytes;
			_growSize = growSize;
			_endian = endian;
			position = length;
		}

		public int position { get; set; }

		public byte[] bytes
		{
			get { return _bytes; }
		}

		public void WriteInt(int value)
		{
			write(ordered(BitConverter.GetBytes(value)), 0, 4);
		}

		/// <summary>
		/// A 2-byte length, then the UTF-8 bytes.
		/// </summary>
		public void WriteUTF(string value)
		{
			byte[] utf = Encoding.UTF8.GetBytes(value);
			write(ordered(BitConverter.GetBytes((ushort)utf.Length)), 0, 2);
			write(utf, 0, utf.Length);
		}

		public int ReadInt()
		{
			return BitConverter.ToInt32(ordered(ReadBytes(4)), 0);
		}

		/// <summary>
		/// Turns bytes between this machine's order and the buffer's, in place.
		/// </summary>
		private byte[] ordered(byte[] b)
		{
			if (BitConverter.IsLittleEndian != (_endian == EndianEnum.Little))
			{
				Array.Reverse(b);
			}
			return b;
		}

		public byte[] ReadBytes(int count)
		{
			if (count < 0 || position + count > _bytes.Length)
			{
				throw new IndexOutOfRangeException("ByteArray: reading " + count + " bytes at " + position);
			}
			byte[] result = new byte[count];
			Buffer.BlockCopy(_bytes, position, result, 0, count);
			position += count;
			return result;
		}

		private void write(byte[] source, int offset, int count)
		{
			if (position + count > _bytes.Length)
			{
				Array.Resize(ref _bytes, Math.Max(position + count, _bytes.Length + _growSize));
			}
			Buffer.BlockCopy(source, offset, _bytes, position, count);
			position += count;
		}

		public void Dispose()
		{
			_bytes = null;
		}
	}
}
