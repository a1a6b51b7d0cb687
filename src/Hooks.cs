/*
 * Hook holds a native handle that a subclass obtains in SetHook and releases in Unhook, and
 * Dispose goes through Stop. Logging supplies the shared logger factory that every Hook reads when
 * it is constructed.
 */
namespace Evritra.Voice.ActionEngine
{
	using Microsoft.Extensions.Logging;
	using System;
	using System.Runtime.InteropServices;
	using SysIO = System.IO;

	/// <summary>
	/// General hook base class
	/// </summary>
	public abstract class Hook : IDisposable
	{
		/// <summary>
		/// The factory is read when each hook is constructed, so a factory assigned later only
		/// affects hooks created afterwards.
		/// </summary>
		private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<Hook>();
		private const string className = "Hook";

		protected IntPtr hookHandle = IntPtr.Zero;

		protected abstract IntPtr SetHook();

		protected abstract void Unhook();

		public virtual void Dispose()
		{
			Stop();
		}

		public void Start()
		{
			// A non-zero handle means a hook is installed, so Start does nothing more.
			if (hookHandle != IntPtr.Zero)
			{
				logger.LogInformation(className, nameof(Start), "Hook already set");
				return;
			}
			hookHandle = SetHook();
			if (hookHandle == IntPtr.Zero)
			{
				logger.LogWarning(className, nameof(Start), $"Unable to set hook: {Marshal.GetLastWin32Error()}");
			}
		}

		public void Stop()
		{
			// Unhook runs even when no hook was set, so subclasses must handle a zero hookHandle.
			Unhook();
			hookHandle = IntPtr.Zero;
		}
	}
	public sealed class Logging
	{
		/// <summary>
		/// For Logger Statements enable importing Evritra.Voice.ActionEngine Logging for Sealed class.
		/// </summary>
		private static Microsoft.Extensions.Logging.ILoggerFactory factory;
		public static Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory
		{
			get
			{
				// The first read creates a factory with a debug provider, unless one was assigned
				// before.
				if (factory == null)
				{
					factory = new Microsoft.Extensions.Logging.LoggerFactory();
					factory.AddProvider(new Microsoft.Extensions.Logging.Debug.DebugLoggerProvider());
				}
				return factory;
			}
			set { factory = value; }
		}
	}
}
