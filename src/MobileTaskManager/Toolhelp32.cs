/*
 * Declares P/Invoke entry points into toolhelp.dll for walking process heaps. The usual sequence
 * is CreateToolhelp32Snapshot with the HEAPLIST flag, Heap32ListFirst/Next over the heap lists,
 * and Heap32First/Next over each heap's blocks by its process and heap IDs.
 * CloseToolhelp32Snapshot then releases the snapshot.
 */
using System;
using System.Runtime.InteropServices;

namespace MobileTaskManager
{
	// P/Invoke wrapper over the device's toolhelp.dll (Windows CE tlhelp32.h)
	public class Toolhelp32
	{
		public enum TH32 : uint
		{
			/// <summary>
			/// Flag for CreateToolhelp32Snapshot that puts the heap lists into the snapshot.
			/// </summary>
			HEAPLIST = 0x00000001
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct HEAPLIST32
		{
			/// <summary>
			/// Must hold the struct's marshalled size before the First call, or the walk fails.
			/// </summary>
			public uint dwSize;
			public uint th32ProcessID;
			public uint th32HeapID;
			public uint dwFlags;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct HEAPENTRY32
		{
			public uint dwSize;
			public IntPtr hHandle;
			public uint dwAddress;
			public uint dwBlockSize;
			public uint dwFlags;
			public uint dwLockCount;
			public uint dwResvd;
			public uint th32ProcessID;
			public uint th32HeapID;
		}

		/// <summary>
		/// Only this import sets SetLastError, so Marshal.GetLastWin32Error is meaningful only
		/// after a failed snapshot.
		/// </summary>
		[DllImport("toolhelp.dll", SetLastError = true)]
		public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
		[DllImport("toolhelp.dll")]
		public static extern bool CloseToolhelp32Snapshot(IntPtr hSnapshot);
		[DllImport("toolhelp.dll")]
		public static extern bool Heap32ListFirst(IntPtr hSnapshot, ref HEAPLIST32 lphl);
		[DllImport("toolhelp.dll")]
		public static extern bool Heap32ListNext(IntPtr hSnapshot, ref HEAPLIST32 lphl);
		[DllImport("toolhelp.dll")]
		public static extern bool Heap32First(IntPtr hSnapshot, ref HEAPENTRY32 lphe, uint th32ProcessID, uint th32HeapID);
		[DllImport("toolhelp.dll")]
		public static extern bool Heap32Next(IntPtr hSnapshot, ref HEAPENTRY32 lphe);
	}
}
