using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace MELMENEX.RCPDeviceImage.RCPImageCommunication
{
	/// <summary>
	/// Diese Schnittstelle wird von der COM-Runtime benutzt, um Instanzen der COM-Klassen zu erstellen.
	/// Implementierung der Schnittstelle muss explizit erfolgen, damit der Rest der Klassen-Schnittstelle versteckt wird.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000001-0000-0000-C000-000000000046")]
	public interface IClassFactory
	{
		/// <summary>
		/// Member order sets the vtable slots COM calls through. Reordering changes which method a
		/// client reaches.
		/// </summary>
		IntPtr CreateInstance(IntPtr pUnkOuter, ref Guid riid);

		IntPtr RemoteCreateInstance(ref Guid riid);

		void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);

		void RemoteLockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
	}
}
