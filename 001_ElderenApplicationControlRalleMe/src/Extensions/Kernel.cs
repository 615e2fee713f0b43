/*
 * Declares kernel32's LocalFree through P/Invoke, for releasing Windows local-memory handles.
 */
using System.Runtime.InteropServices;

namespace Elderen.ApplicationControl.RalleMex.Extensions;

public static class Kernel
{
	[DllImport("kernel32.dll")]
	public static extern IntPtr LocalFree(IntPtr hMem);
}
