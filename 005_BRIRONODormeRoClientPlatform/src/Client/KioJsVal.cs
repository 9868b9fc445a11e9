using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>The kinds of value exchanged with the engine and the renderers.</summary>
	internal enum KioJsValType
	{
		Invalid = 0,
		Int,
		Int64,
		Double,
		String,
		IntArray,
		Int64Array,
		DoubleArray,
		StringArray,
		KioJsValArray
	}

	/// <summary>
	/// The 8-byte payload of a KioJsVal: a number, a double's bits, or the address of a buffer
	/// taken from the engine's MemAlloc.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct KioJsValWord
	{
		private long _value;

		public static implicit operator long(KioJsValWord w) { return w._value; }
		public static implicit operator IntPtr(KioJsValWord w) { return new IntPtr(w._value); }
		public static implicit operator KioJsValWord(long value) { return new KioJsValWord { _value = value }; }
		public static implicit operator KioJsValWord(IntPtr value) { return new KioJsValWord { _value = value.ToInt64() }; }
	}

	/// <summary>
	/// A value passed to and from the native engine, laid out as the engine reads it: the type,
	/// the payload and, for strings and arrays, the number of characters or elements. Strings are
	/// UTF-16 and zero-terminated; a null string is a String whose address is zero. Buffers are
	/// the engine's (MemAlloc): a value handed to the engine is freed there; the _UnsetSelf readers
	/// free what they read and leave the value Invalid.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct KioJsVal
	{
		public KioJsValType type;
		public KioJsValWord v;
		public int len;

		private static readonly int Size = Marshal.SizeOf(typeof(KioJsVal));

		#region Set

		public void SetInvalid()
		{
			type = KioJsValType.Invalid;
			v = 0L;
			len = 0;
		}

		public void SetNull()
		{
			type = KioJsValType.String;
			v = 0L;
			len = 0;
		}

		public void Set(int value)
		{
			type = KioJsValType.Int;
			v = value;
			len = 0;
		}

		public void Set(long value)
		{
			type = KioJsValType.Int64;
			v = value;
			len = 0;
		}

		public void Set(double value)
		{
			type = KioJsValType.Double;
			v = BitConverter.DoubleToInt64Bits(value);
			len = 0;
		}

		public void Set(string value)
		{
			type = KioJsValType.String;
			v = NewString(value);
			len = value == null ? 0 : value.Length;
		}

		public void Set(int[] values)
		{
			IntPtr buffer = Alloc(values.Length * 4);
			Marshal.Copy(values, 0, buffer, values.Length);
			SetArray(KioJsValType.IntArray, buffer, values.Length);
		}

		public void Set(long[] values)
		{
			IntPtr buffer = Alloc(values.Length * 8);
			Marshal.Copy(values, 0, buffer, values.Length);
			SetArray(KioJsValType.Int64Array, buffer, values.Length);
		}

		public void Set(double[] values)
		{
			IntPtr buffer = Alloc(values.Length * 8);
			Marshal.Copy(values, 0, buffer, values.Length);
			SetArray(KioJsValType.DoubleArray, buffer, values.Length);
		}

		public void Set(string[] values)
		{
			IntPtr buffer = Alloc(values.Length * IntPtr.Size);
			for (int i = 0; i < values.Length; i++)
				Marshal.WriteIntPtr(buffer, i * IntPtr.Size, NewString(values[i]));
			SetArray(KioJsValType.StringArray, buffer, values.Length);
		}

		/// <summary>Takes the values into one array value; their buffers now belong to it.</summary>
		public void Set(ref KioJsVal[] values)
		{
			IntPtr buffer = Alloc(values.Length * Size);
			for (int i = 0; i < values.Length; i++)
				Marshal.StructureToPtr(values[i], buffer + i * Size, false);
			SetArray(KioJsValType.KioJsValArray, buffer, values.Length);
		}

		private void SetArray(KioJsValType arrayType, IntPtr buffer, int count)
		{
			type = arrayType;
			v = buffer;
			len = count;
		}

		private static IntPtr Alloc(int size)
		{
			return KioBrowserEngine.MemAlloc(Math.Max(size, 1));
		}

		private static IntPtr NewString(string value)
		{
			if (value == null)
				return IntPtr.Zero;
			byte[] bytes = Encoding.Unicode.GetBytes(value + "\0");
			IntPtr buffer = Alloc(bytes.Length);
			Marshal.Copy(bytes, 0, buffer, bytes.Length);
			return buffer;
		}

		#endregion

		#region Get

		public int GetInt()
		{
			return (int)(long)v;
		}

		public long GetInt64()
		{
			return type == KioJsValType.Double ? (long)GetDouble() : (long)v;
		}

		public double GetDouble()
		{
			return type == KioJsValType.Double ? BitConverter.Int64BitsToDouble(v) : (double)(long)v;
		}

		public string GetString()
		{
			IntPtr p = v;
			return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p, len);
		}

		public int[] GetIntArray()
		{
			var values = new int[len];
			if (len > 0) Marshal.Copy((IntPtr)v, values, 0, len);
			return values;
		}

		public long[] GetInt64Array()
		{
			if (type == KioJsValType.IntArray)
				return Array.ConvertAll(GetIntArray(), x => (long)x);
			var values = new long[len];
			if (len > 0) Marshal.Copy((IntPtr)v, values, 0, len);
			return values;
		}

		public double[] GetDoubleArray()
		{
			if (type != KioJsValType.DoubleArray)
				return Array.ConvertAll(GetInt64Array(), x => (double)x);
			var values = new double[len];
			if (len > 0) Marshal.Copy((IntPtr)v, values, 0, len);
			return values;
		}

		/// <summary>The strings; their buffers are freed and this value is left Invalid.</summary>
		public string[] GetStringArray_UnsetSelf()
		{
			var values = new string[len];
			for (int i = 0; i < len; i++)
			{
				IntPtr s = Marshal.ReadIntPtr((IntPtr)v, i * IntPtr.Size);
				values[i] = s == IntPtr.Zero ? null : Marshal.PtrToStringUni(s);
				if (s != IntPtr.Zero) KioBrowserEngine.MemFree(s);
			}
			FreeSelf();
			return values;
		}

		/// <summary>The elements, which keep their own buffers; this value is left Invalid.</summary>
		public KioJsVal[] GetKioJsValArray_UnsetSelf()
		{
			var values = new KioJsVal[len];
			for (int i = 0; i < len; i++)
				values[i] = (KioJsVal)Marshal.PtrToStructure((IntPtr)v + i * Size, typeof(KioJsVal));
			FreeSelf();
			return values;
		}

		/// <summary>Gives back the value's own buffer (not those of its elements); it is left Invalid.</summary>
		public void Free()
		{
			if (type >= KioJsValType.String)
				FreeSelf();
			else
				SetInvalid();
		}

		private void FreeSelf()
		{
			IntPtr p = v;
			if (p != IntPtr.Zero) KioBrowserEngine.MemFree(p);
			SetInvalid();
		}

		#endregion

		/// <summary>True when the value can be read as the given type without losing its meaning.</summary>
		public bool IsCastableTo(KioJsValType target)
		{
			if (type == target)
				return true;
			switch (target)
			{
				case KioJsValType.Int64:
					return type == KioJsValType.Int;
				case KioJsValType.Double:
					return type == KioJsValType.Int || type == KioJsValType.Int64;
				case KioJsValType.Int64Array:
					return type == KioJsValType.IntArray;
				case KioJsValType.DoubleArray:
					return type == KioJsValType.IntArray || type == KioJsValType.Int64Array;
				default:
					return false;
			}
		}
	}
}
