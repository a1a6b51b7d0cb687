namespace Evritra.Voice.ActionEngine
{
	using System;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Hook for the system's WinEvents between eventMin and eventMax; it is set when it is created.
	/// </summary>
	public class WinEventHook : Hook
	{
		public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
			int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

		public static class EventConstants
		{
			public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
			public const uint EVENT_SYSTEM_CAPTURESTART = 0x0008;
			public const uint EVENT_SYSTEM_CAPTUREEND = 0x0009;
			public const uint EVENT_SYSTEM_MOVESIZESTART = 0x000A;
			public const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
			public const uint EVENT_UIA_EVENTID_START = 0x4E00;
			public const uint EVENT_UIA_EVENTID_END = 0x4EFF;
			public const uint EVENT_OBJECT_DESTROY = 0x8001;
		}

		private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
		private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;

		// Kept in a field so the delegate handed to native code is not collected.
		private readonly WinEventDelegate handler;
		private readonly uint eventMin;
		private readonly uint eventMax;
		private readonly uint flags;

		public WinEventHook(WinEventDelegate handler, uint eventMin, uint eventMax, bool skipOwnProcess)
		{
			this.handler = handler;
			this.eventMin = eventMin;
			this.eventMax = eventMax;
			this.flags = WINEVENT_OUTOFCONTEXT | (skipOwnProcess ? WINEVENT_SKIPOWNPROCESS : 0);
			Start();
		}

		/// <summary>
		/// The name of the constant in type whose value is value, or the value itself.
		/// </summary>
		public static string FindConstantName(Type type, uint value)
		{
			return type.GetFields(BindingFlags.Public | BindingFlags.Static)
				.FirstOrDefault(f => f.IsLiteral && f.GetRawConstantValue() is uint v && v == value)?.Name ?? value.ToString();
		}

		protected override IntPtr SetHook()
		{
			return SetWinEventHook(eventMin, eventMax, IntPtr.Zero, handler, 0, 0, flags);
		}

		protected override void Unhook()
		{
			if (hookHandle != IntPtr.Zero)
			{
				UnhookWinEvent(hookHandle);
			}
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
			WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool UnhookWinEvent(IntPtr hWinEventHook);
	}
}
