using System;

namespace Dallevo.Core.Networking.SilkroadSecurityAPI
{
	/// <summary>
	/// Wraps a byte[] in a locking object collection and create a safe method
	/// for manipulating the buffer within a thread.
	/// </summary>
	public class TransferBuffer
	{
		/// <summary>
		/// Buffer object.
		/// </summary>
		private byte[] m_buffer;

		/// <summary>
		/// Buffer offset.
		/// </summary>
		private int m_offset;

		/// <summary>
		/// Size of buffer.
		/// </summary>
		private int m_size;

		/// <summary>
		/// Locking object
		/// </summary>
		private object m_lock;

		/// <summary>
		/// Get or set the byte[].
		/// </summary>
		public byte[] Buffer
		{
			// Getters read without the lock; only setters take it, so a read may interleave with a
			// write on another thread.
			get { return m_buffer; }
			set { lock (m_lock) m_buffer = value; }
		}
		/// <summary>
		/// Get or set the buffer offset.
		/// </summary>
		public int Offset
		{
			get { return m_offset; }
			set { lock (m_lock) m_offset = value; }
		}
		/// <summary>
		/// Get or set the buffer size.
		/// </summary>
		public int Size
		{
			get { return m_size; }
			set { lock (m_lock) m_size = value; }
		}

		/// <summary>
		/// Clones a TransferBuffer object and returns a fresh copy.
		/// </summary>
		/// <param name="rhs">TransferBuffer to clone.</param>
		public TransferBuffer(TransferBuffer rhs)
		{
			// Copies under the source's lock so buffer, offset and size are read as one consistent
			// set; the clone gets its own lock.
			lock (rhs.m_lock)
			{
				m_buffer = new byte[rhs.m_buffer.Length];
				// The whole backing array is copied, not just the offset and size window.
				System.Buffer.BlockCopy(rhs.m_buffer, 0, m_buffer, 0, m_buffer.Length);

				m_offset = rhs.m_offset;
				m_size = rhs.m_size;

				m_lock = new object();
			}
		}

		/// <summary>
		/// Creates a new TransferBuffer object
		/// </summary>
		public TransferBuffer()
		{
			m_buffer = null;
			m_offset = 0;
			m_size = 0;
			m_lock = new object();
		}

		/// <summary>
		/// Creates a new TransferBuffer object.
		/// </summary>
		/// <param name="length">Length of buffer to create.</param>
		/// <param name="offset">Offset of buffer to create.</param>
		/// <param name="size">Size of buffer to create.</param>
		public TransferBuffer(int length, int offset, int size)
		{
			m_buffer = new byte[length];
			m_offset = offset;
			m_size = size;
			m_lock = new object();
		}

		/// <summary>
		/// Creates a new TransferBuffer object.
		/// </summary>
		/// <param name="length">Length of buffer to create.</param>
		public TransferBuffer(int length)
		{
			m_buffer = new byte[length];
			m_offset = 0;
			m_size = 0;
			m_lock = new object();
		}

		/// <summary>
		/// Create a new TransferBuffer object.
		/// </summary>
		/// <param name="buffer">Buffer byte[] to copy to internal buffer</param>
		/// <param name="offset">Offset to start of copy</param>
		/// <param name="size">Size of bytes to copy</param>
		/// <param name="assign">True to assign the byte[] buffer instead of copying.</param>
		public TransferBuffer(byte[] buffer, int offset, int size, bool assign)
		{
			if (assign)
			{
				// With assign set, the caller's array is shared, and later writes through either
				// reference are seen by both.
				m_buffer = buffer;
			}
			else
			{
				m_buffer = new byte[buffer.Length];
				// The full array is copied regardless of offset and size, which are only stored as
				// given.
				System.Buffer.BlockCopy(buffer, 0, m_buffer, 0, buffer.Length);
			}

			m_offset = offset;
			m_size = size;
			m_lock = new object();
		}
	}
}
