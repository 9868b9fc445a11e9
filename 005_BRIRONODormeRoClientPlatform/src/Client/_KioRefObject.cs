using System;
using System.Runtime.InteropServices;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// Managed wrapper of a reference-counted native engine object: a wrapper made from a handle
	/// holds one reference to it, given back on Dispose or when it is collected.
	/// </summary>
	internal abstract class _KioRefObject : IDisposable
	{
		[DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl)]
		private static extern int _AddRef_KioRefObject(IntPtr p);

		[DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl)]
		private static extern int _Release_KioRefObject(IntPtr p);

		internal IntPtr _p;

		protected _KioRefObject()
		{
		}

		protected _KioRefObject(IntPtr p)
		{
			_p = p;
			_AddRef();
		}

		internal void _AddRef()
		{
			if (_p != IntPtr.Zero)
				_AddRef_KioRefObject(_p);
		}

		~_KioRefObject()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			IntPtr p = _p;
			_p = IntPtr.Zero;
			if (p != IntPtr.Zero)
				_Release_KioRefObject(p);
		}
	}
}
