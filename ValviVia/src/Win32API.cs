/*
 * Declares User32.dll imports for finding windows, listing child windows, reading window text and
 * the owning thread, and bringing a window to the foreground, with window handles passed as 32-bit
 * ints.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ValviVia
{
	public class Win32API
	{
		[DllImport("User32.dll", SetLastError=false)]
        public static extern Int32 FindWindow(String lpClassName, String lpWindowName);

		[DllImport("User32.dll", SetLastError=false)]
		public static extern Int32 SetForegroundWindow(Int32 hWnd);

		/// <summary>
		/// The callback is an untyped Delegate, so the caller must pass one matching the signature
		/// EnumChildWindows invokes.
		/// </summary>
		[DllImport("User32.dll", SetLastError=false)]
		public static extern bool EnumChildWindows(int hWndParent, Delegate lpEnumFunc, int lParam);

		[DllImport("User32.dll", SetLastError=false)]
		public static extern int GetWindowText(int hWnd, StringBuilder s, int nMaxCount);

		[DllImport("User32.dll", SetLastError=false)]
		public static extern int GetWindowTextLength(int hwnd);

		[DllImport("user32.dll", SetLastError=false)]
		public static extern int GetDesktopWindow();

		[DllImport("user32.dll")]
		public static extern uint GetWindowThreadProcessId(int hWnd, uint lpProcessID);
	}
}
