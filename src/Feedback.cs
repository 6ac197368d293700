/*
 * Prints progress and error messages to the console, each kind in its own colors.
 */
using System;

namespace HumanResources {
	class Feedback {
		public static void Process(string x) {
			Console.ForegroundColor = ConsoleColor.DarkGray;
			Console.WriteLine(x);
		}

		public static void Error(string x) {
			Console.BackgroundColor = ConsoleColor.DarkRed;
			Console.ForegroundColor = ConsoleColor.White;
			Console.WriteLine(x);
			// Restores the default colors so later output loses the red background.
			Console.ResetColor();
		}
	}
}
