using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>The programs that share the renderer channel.</summary>
	internal enum DormeRoPlatformComponent
	{
		ClientApp,
		Renderer
	}

	/// <summary>
	/// The channel between the client and the engine's renderer processes: a named shared memory
	/// block, guarded by the mutex "name_Mutex". A renderer writes a request (a KioJsVal) and
	/// signals "name_ReadSema"; the client reads it, writes its reply in the same block and
	/// signals "name_WriteSema". The block holds a state (0 empty, 1 request, 2 reply), the
	/// length of the value and the value itself.
	/// </summary>
	internal class KioSharedMem : IDisposable
	{
		private const int StateEmpty = 0, StateRequest = 1, StateReply = 2;
		private const int HeaderSize = 8;

		private MemoryMappedFile _map;
		private MemoryMappedViewAccessor _view;
		private Mutex _mutex;
		private Semaphore _writeSema;
		private bool _haveRead;
		private int _initReadTimeoutMs = 60000, _readWriteTimeoutMs = 10000;

		/// <summary>Signalled when there is a request to read.</summary>
		internal Semaphore _readSema;

		/// <summary>
		/// Opens the block, or creates it with its mutex and semaphores (the side that creates it,
		/// the engine, passes its size). The client is the side that reads requests.
		/// </summary>
		public bool Open(string name, int size, bool create, DormeRoPlatformComponent component)
		{
			try
			{
				_map = create ? MemoryMappedFile.CreateOrOpen(name, size) : MemoryMappedFile.OpenExisting(name);
				_view = _map.CreateViewAccessor();
				_mutex = create ? new Mutex(false, name + "_Mutex") : Mutex.OpenExisting(name + "_Mutex");
				_writeSema = create ? new Semaphore(0, 1, name + "_WriteSema") : Semaphore.OpenExisting(name + "_WriteSema");
				if (create)
					_readSema = new Semaphore(0, 1, name + "_ReadSema");
				return true;
			}
			catch (Exception ex)
			{
				Log.Err("KioSharedMem.Open failed for '" + name + "'.  " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// How long the first read and every later lock may wait; the reply timeout is the
		/// renderer's, which waits for the client's reply.
		/// </summary>
		public void SetTimeouts(int initReadTimeoutMs, int readWriteTimeoutMs, int replyTimeoutMs)
		{
			_initReadTimeoutMs = initReadTimeoutMs;
			_readWriteTimeoutMs = readWriteTimeoutMs;
		}

		/// <summary>Takes the block for reading; false when it stayed busy past the timeout.</summary>
		public bool AcquireRead()
		{
			return Lock(_haveRead ? _readWriteTimeoutMs : _initReadTimeoutMs);
		}

		/// <summary>Reads the request and lets the block go; false when there was none.</summary>
		public bool Read(ref KioJsVal value)
		{
			try
			{
				if (_view.ReadInt32(0) != StateRequest)
					return false;
				byte[] bytes = new byte[_view.ReadInt32(4)];
				_view.ReadArray(HeaderSize, bytes, 0, bytes.Length);
				_view.Write(0, StateEmpty);
				using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.Unicode))
					value = ReadValue(reader);
				_haveRead = true;
				return true;
			}
			finally
			{
				_mutex.ReleaseMutex();
			}
		}

		/// <summary>Writes the reply and signals it; the value's buffers are freed.</summary>
		public void Write(KioJsVal value)
		{
			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream, Encoding.Unicode))
				WriteValue(writer, ref value);
			byte[] bytes = stream.ToArray();
			if (!Lock(_readWriteTimeoutMs))
				throw new TimeoutException("The renderer channel stayed busy.");
			try
			{
				_view.Write(4, bytes.Length);
				_view.WriteArray(HeaderSize, bytes, 0, bytes.Length);
				_view.Write(0, StateReply);
			}
			finally
			{
				_mutex.ReleaseMutex();
			}
			_writeSema.Release();
		}

		private bool Lock(int timeoutMs)
		{
			try
			{
				return _mutex.WaitOne(timeoutMs);
			}
			catch (AbandonedMutexException)
			{
				return true;
			}
		}

		private static KioJsVal ReadValue(BinaryReader reader)
		{
			var value = new KioJsVal();
			var type = (KioJsValType)reader.ReadInt32();
			int len = reader.ReadInt32();
			switch (type)
			{
				case KioJsValType.Int: value.Set(reader.ReadInt32()); break;
				case KioJsValType.Int64: value.Set(reader.ReadInt64()); break;
				case KioJsValType.Double: value.Set(reader.ReadDouble()); break;
				case KioJsValType.String: value.Set(ReadString(reader, len)); break;
				case KioJsValType.IntArray:
					var ints = new int[len];
					for (int i = 0; i < len; i++) ints[i] = reader.ReadInt32();
					value.Set(ints);
					break;
				case KioJsValType.Int64Array:
					var longs = new long[len];
					for (int i = 0; i < len; i++) longs[i] = reader.ReadInt64();
					value.Set(longs);
					break;
				case KioJsValType.DoubleArray:
					var doubles = new double[len];
					for (int i = 0; i < len; i++) doubles[i] = reader.ReadDouble();
					value.Set(doubles);
					break;
				case KioJsValType.StringArray:
					var strings = new string[len];
					for (int i = 0; i < len; i++) strings[i] = ReadString(reader, reader.ReadInt32());
					value.Set(strings);
					break;
				case KioJsValType.KioJsValArray:
					var values = new KioJsVal[len];
					for (int i = 0; i < len; i++) values[i] = ReadValue(reader);
					value.Set(ref values);
					break;
				default: value.SetInvalid(); break;
			}
			return value;
		}

		// A string is its length in characters (-1 for null) and its UTF-16 characters.
		private static string ReadString(BinaryReader reader, int len)
		{
			return len < 0 ? null : new string(reader.ReadChars(len));
		}

		private static void WriteString(BinaryWriter writer, string s)
		{
			writer.Write(s == null ? -1 : s.Length);
			if (s != null) writer.Write(s.ToCharArray());
		}

		private static void WriteValue(BinaryWriter writer, ref KioJsVal value)
		{
			writer.Write((int)value.type);
			switch (value.type)
			{
				case KioJsValType.Int: writer.Write(0); writer.Write(value.GetInt()); break;
				case KioJsValType.Int64: writer.Write(0); writer.Write(value.GetInt64()); break;
				case KioJsValType.Double: writer.Write(0); writer.Write(value.GetDouble()); break;
				case KioJsValType.String:
					WriteString(writer, value.GetString());
					value.Free();
					break;
				case KioJsValType.IntArray:
					writer.Write(value.len);
					foreach (int i in value.GetIntArray()) writer.Write(i);
					value.Free();
					break;
				case KioJsValType.Int64Array:
					writer.Write(value.len);
					foreach (long l in value.GetInt64Array()) writer.Write(l);
					value.Free();
					break;
				case KioJsValType.DoubleArray:
					writer.Write(value.len);
					foreach (double d in value.GetDoubleArray()) writer.Write(d);
					value.Free();
					break;
				case KioJsValType.StringArray:
					writer.Write(value.len);
					foreach (string item in value.GetStringArray_UnsetSelf()) WriteString(writer, item);
					break;
				case KioJsValType.KioJsValArray:
					writer.Write(value.len);
					var items = value.GetKioJsValArray_UnsetSelf();
					for (int i = 0; i < items.Length; i++) WriteValue(writer, ref items[i]);
					break;
				default: writer.Write(0); break;
			}
		}

		public void Dispose()
		{
			_view?.Dispose();
			_map?.Dispose();
			_mutex?.Dispose();
			_writeSema?.Dispose();
			_readSema?.Dispose();
		}
	}
}
