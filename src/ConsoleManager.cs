/*
 * Wraps Console output in a shared lock so that lines written from different threads do not
 * interleave. It also maps StatusLevel values to colours and offers coloured one-line message
 * helpers. Colour changes and reads are not under the lock, so a coloured message written by one
 * thread can pick up another thread's colour change.
 */
namespace ZenvoZa
{
	using System;

	public static class ConsoleManager
	{
		// Objekat za sinhronizaciju (lock)
		private static readonly object _consoleLock = new object();

		public static bool _simulatedEnter = false;

		public static void WriteLine()
		{
			lock(_consoleLock)
			{
				Console.WriteLine();
			}
		}
		public static void WriteLine(string message)
		{
			lock (_consoleLock)
			{
				Console.WriteLine(message);
			}
		}

		public static void Write(string message)
		{
			lock (_consoleLock)
			{
				Console.Write(message);
			}
		}
		
		/// <summary>
		/// Square brackets are removed from the input, so menu choices typed as "[1]" read as "1".
		/// </summary>
		public static string ReadLine()
		{
			string strn = Console.ReadLine();
			strn = strn.Replace("[", "").Replace("]", "");
            return strn;
		}
		
		public static ConsoleKeyInfo ReadKey()
		{ 
			return Console.ReadKey(); 
		}
		
		public static ConsoleKey ReadKey(bool intercept = true)
		{
			return Console.ReadKey(intercept).Key;
		}

        /// <summary>
        /// Any StatusLevel not listed here falls back to Gray, the same as Normal.
        /// </summary>
        public static ConsoleColor GetColor(StatusLevel status)
		{
            switch(status)
			{
                case StatusLevel.Free:
                    return ConsoleColor.Green;

                case StatusLevel.Normal:
                    return ConsoleColor.Gray;

                case StatusLevel.Warning:
                    return ConsoleColor.Yellow;

                case StatusLevel.Error:
                    return ConsoleColor.Red;

                case StatusLevel.Link:
                    return ConsoleColor.Cyan;

                case StatusLevel.Note:
                    return ConsoleColor.DarkYellow;

                case StatusLevel.Void:
                    return ConsoleColor.Black;

				default:
                    return ConsoleColor.Gray;
            }
		}
		
		public static void ForegroundColor(StatusLevel status)
		{
			Console.ForegroundColor = ConsoleManager.GetColor(status);
		}
		public static void BackgroundColor(StatusLevel status)
		{
			Console.BackgroundColor = ConsoleManager.GetColor(status);
		}
		public static void ResetColor()
		{
			Console.ResetColor();
		}
		
		/// <summary>
		/// Each helper sets the colour, writes one line, then resets the colours, so later output
		/// returns to the defaults.
		/// </summary>
		public static void FreeMessage(string message)
		{
			ConsoleManager.ForegroundColor(StatusLevel.Free);
			ConsoleManager.WriteLine(message);
			ConsoleManager.ResetColor();
		}
		
		public static void WarningMessage(string message)
		{
			ConsoleManager.ForegroundColor(StatusLevel.Warning);
			ConsoleManager.WriteLine(message);
			ConsoleManager.ResetColor();
		}
		
		public static void ErrorMessage(string message)
		{
			ConsoleManager.ForegroundColor(StatusLevel.Error);
			ConsoleManager.WriteLine(message);
			ConsoleManager.ResetColor();
		}
	}
}
