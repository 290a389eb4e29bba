// A stand-in for Unity's engine, so that the library builds and runs outside a Unity game.
// It holds only the members the library calls, and writes their messages to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static void Assert(bool condition)
        {
            if (!condition)
                Console.Error.WriteLine("Assertion failed");
        }
    }
}
