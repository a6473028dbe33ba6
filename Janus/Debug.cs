/*
 * Prints tagged log lines to the console when their level reaches a threshold that every Debug
 * instance shares. A console command can change that threshold at runtime.
 */
using System;

namespace Janus.Debug
{
    public class Debug
    {
        private const string Levels = "vdiwe";
        /// <summary>
        /// This is one past the last index in Levels, so no message level can reach it and all
        /// output is suppressed.
        /// </summary>
        private const int Off = 5;

        /// <summary>
        /// The threshold starts at index 3, so only w and e messages print until it is changed.
        /// </summary>
        private static int _level = Levels.IndexOf('w');

        private readonly string _name;

        public Debug(string name)
        {
            _name = name;
        }

        public void v(string message) { _print(0, message); }
        public void d(string message) { _print(1, message); }
        public void i(string message) { _print(2, message); }
        public void w(string message) { _print(3, message); }
        public void e(string message) { _print(4, message); }

        private void _print(int level, string message)
        {
            if (level >= _level)
            {
                Console.WriteLine("[" + Levels[level] + "] " + _name + ": " + message);
            }
        }

        // Handles "debug", "debug <v|d|i|w|e|off>".
        public static void ConsoleCommand(string[] args)
        {
            if (args.Length > 1)
            {
                // args[0] is the command word. For "debug i" the level becomes 2; "off" maps to 5;
                // an unknown letter or a longer word maps to -1.
                int level = args[1] == "off" ? Off : args[1].Length == 1 ? Levels.IndexOf(args[1][0]) : -1;
                if (level < 0)
                {
                    Console.WriteLine("usage: debug [v|d|i|w|e|off]");
                    return;
                }
                _level = level;
            }
            Console.WriteLine("debug level: " + (_level == Off ? "off" : Levels[_level].ToString()));
        }
    }
}
