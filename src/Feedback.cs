using System;

namespace HumanResources {
	class Feedback {
		public static void Process(string x) {
			// Only foreground is set; a background left by Error stays in effect.
			Console.ForegroundColor = ConsoleColor.DarkGray;
			Console.WriteLine(x);
		}

		public static void Error(string x) {
			// Console colors persist after this call and affect all later output.
			Console.BackgroundColor = ConsoleColor.DarkRed;
			Console.ForegroundColor = ConsoleColor.White;
			Console.WriteLine(x);
		}
	}
}
