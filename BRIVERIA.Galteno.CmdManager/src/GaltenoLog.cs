/*
 * Formats log lines and routes them to the shared Logger, either through LogSerilog with a level
 * name or through Logger's LogCritical and LogTrace methods, as chosen by
 * Logger.Instance.UseSerilog. Unless onlymsg is set, each message is prefixed with a class name in
 * brackets and ends with the caller's line number, which the compiler fills in through
 * CallerLineNumber. Exception messages are added to the text only when zawdbg_en is set, and the
 * static constructor decides that once from whether a marker file exists. Derived classes call the
 * protected instance methods; the static ones take the class name as an argument.
 */
using System;

namespace BRIVERIA.Galteno
{
	public class GaltenoLog
	{
		/// <summary>
		/// GetType gives the runtime type, so a GaltenoAgent instance logs as [GaltenoAgent], not
		/// [GaltenoLog].
		/// </summary>
		public GaltenoLog()
		{
			_classname = this.GetType().Name;
		}

		/// <summary>
		/// Uses the given label as it is; a null name formats as an empty bracket pair.
		/// </summary>
		public GaltenoLog(string classname)
		{
			_classname = classname;
		}

		protected void LogCritical(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				// Null-conditional parts become empty in concatenation: an exception with message
				// "Access denied" and no inner exception gives " : Access denied:".
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}
			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Information");
			else
				Logger.Instance.LogCritical(LogString);
		}

		protected void LogInfo(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}
			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			// With Serilog the level is passed as a string name; without it, this falls back to
			// Logger's trace output.
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Information");
			else
				Logger.Instance.LogTrace(LogString);
		}

		protected void LogDebug(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}

			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			// LogDebug, LogError, LogVerbose and LogWarning differ only in the Serilog level name;
			// without Serilog all four write through LogTrace.
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Debug");
			else
				Logger.Instance.LogTrace(LogString);
		}

		protected void LogError(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}

			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Error");
			else
				Logger.Instance.LogTrace(LogString);
		}

		protected void LogVerbose(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}

			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Verbose");
			else
				Logger.Instance.LogTrace(LogString);
		}

		protected void LogWarning(string message, Exception ex = null, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string LogString = string.Empty;
			string ExceptionMsgString = string.Empty;
			if (zawdbg_en)
			{
				ExceptionMsgString = (ex != null) ? (" : " + ex?.Message + ":" + ex?.InnerException?.Message) : "";
			}

			if (onlymsg) LogString = string.Format("{0}", message);
			else LogString = string.Format("[{0}] {1}{2}: {3}", _classname, message, ExceptionMsgString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(LogString, null, "Warning");
			else
				Logger.Instance.LogTrace(LogString);
		}

		/// <summary>
		/// Unlike the methods above, the exception object goes to Serilog as its own argument, and
		/// its messages enter the text only on the non-Serilog path with zawdbg_en set, so the
		/// Serilog text carries just the message.
		/// </summary>
		protected void LogFatal(Exception exception, string message, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string MsgString = string.Empty;
			string LogString = message;
			if ((exception != null) && !Logger.Instance.UseSerilog && zawdbg_en)
			{
				LogString = message + ":" + exception?.Message + ":" + exception?.InnerException?.Message;
			}
			else
			{
				LogString = message;
			}
			if (onlymsg) MsgString = string.Format("{0}", LogString);
			else MsgString = string.Format("[{0}] {1}: {2}", _classname, LogString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(MsgString, exception, "Fatal");
			else
				Logger.Instance.LogTrace(MsgString);
		}

		/// <summary>
		/// Same as LogFatal, except that the non-Serilog path writes through Logger.LogCritical
		/// instead of LogTrace.
		/// </summary>
		protected void LogFatalCritical(Exception exception, string message, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string MsgString = string.Empty;
			string LogString = message;
			if ((exception != null) && !Logger.Instance.UseSerilog && zawdbg_en)
			{
				LogString = message + ":" + exception?.Message + ":" + exception?.InnerException?.Message;
			}
			else
			{
				LogString = message;
			}
			if (onlymsg) MsgString = string.Format("{0}", LogString);
			else MsgString = string.Format("[{0}] {1}: {2}", _classname, LogString, lineNumber);
			if (Logger.Instance.UseSerilog)
				Logger.Instance.LogSerilog(MsgString, exception, "Fatal");
			else
				Logger.Instance.LogCritical(MsgString);
		}



		/// <summary>
		/// Static form for callers that do not derive from GaltenoLog; the class name must be passed
		/// in, and the line number is that of the caller.
		/// </summary>
		public static void LogDebugStatic(Exception exception, string classname, string message, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string MsgString = string.Empty;
			string LogString = message;
			// The exception text is appended only when Serilog is off and zawdbg_en is set; in
			// every other case the message stays as given.
			if ((exception != null) && !Logger.Instance.UseSerilog && zawdbg_en)
			{
				LogString = message + " : " + exception?.Message + ":" + exception?.InnerException?.Message;
			}
			else
			{
				LogString = message;
			}
			if (onlymsg) MsgString = string.Format("{0}", LogString);
			else MsgString = string.Format("[{0}] {1}: {2}", classname, LogString, lineNumber);

			// With Serilog, the exception object is attached only when zawdbg_en is set; otherwise
			// only the formatted text is logged.
			if (Logger.Instance.UseSerilog)
			{
				if (zawdbg_en)
				{
					Logger.Instance.LogSerilog(MsgString, exception, "Debug");
				}
				else
				{
					Logger.Instance.LogSerilog(MsgString, null, "Debug");
				}
			}
			else
			{
				Logger.Instance.LogTrace(MsgString);
			}
		}

		/// <summary>
		/// Mirrors LogDebugStatic, including the Serilog branch; only the non-Serilog path differs,
		/// writing through Logger.LogCritical.
		/// </summary>
		public static void LogCriticalStatic(Exception exception, string classname, string message, bool onlymsg = false, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			string MsgString = string.Empty;
			string LogString = message;
			if ((exception != null) && !Logger.Instance.UseSerilog && zawdbg_en)
			{
				LogString = message + " : " + exception?.Message + ":" + exception?.InnerException?.Message;
			}
			else
			{
				LogString = message;
			}
			if (onlymsg) MsgString = string.Format("{0}", LogString);
			else MsgString = string.Format("[{0}] {1}: {2}", classname, LogString, lineNumber);

			if (Logger.Instance.UseSerilog)
			{
				if (zawdbg_en)
				{
					Logger.Instance.LogSerilog(MsgString, exception, "Debug");
				}
				else
				{
					Logger.Instance.LogSerilog(MsgString, null, "Debug");
				}
			}
			else
			{
				Logger.Instance.LogCritical(MsgString);
			}
		}



		/// <summary>
		/// Every constructor overwrites this before any log call can run, so the initializer value
		/// is only a default.
		/// </summary>
		private string _classname = string.Empty;

		/// <summary>
		/// Static, so one value is shared by every instance and by the static methods; it stays
		/// false unless the static constructor finds the marker file.
		/// </summary>
		private static bool zawdbg_en = false;
		/// <summary>
		/// The marker file lives under the common application data folder; only its existence is
		/// checked, never its content.
		/// </summary>
		private static string zawdbg_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\BRIVERIA System Control Interface\\LinktoMyBRIVERIA\\zawdbg";

		/// <summary>
		/// Runs once, before the first use of the class, so creating or deleting the marker file
		/// later has no effect on a running process.
		/// </summary>
		static GaltenoLog()
		{
			if (System.IO.File.Exists(zawdbg_path))
			{
				zawdbg_en = true;
			}
		}
	}
}
