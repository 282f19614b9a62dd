/*
 * Gates and writes debug log lines, passing them to Sink only when Sink and DebugOn are both set
 * and DebugOn returns true. Verbose writes on every call. Every writes a given key at most once
 * per interval, timed by a Stopwatch started with the class's static fields. Last-write times are
 * kept in a dictionary guarded by a lock. Shown turns a value into one bounded line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ChestSnapping.Core {
    public static class RuleLog {
        public static Action<string>? Sink { get; set; }           // until this is set, nothing is written

        public static Func<bool>?     DebugOn { get; set; }

        public static bool On => Sink is not null && DebugOn is not null && DebugOn();

        public static bool IsOn() => On;

        public static void Verbose(string message) {
            if (On) { Sink!(message); }                            // "!" only placates a nullable diagnostic; the real guard is the 'On' property check, evaluated first
        }

        public static bool Every(string key,double seconds,string message) {          // a line that would otherwise repeat at the refresh speed
            // The throttle is checked only while logging is on, so calls made while it is off
            // record no time. With 2 seconds, a key written at 0 ms is suppressed at 1500 ms and
            // written again at 2000 ms.
            var due               = On && MarkDue(key,seconds);
            if (due) { Sink!(message); }

            return due;
        }

        private static bool MarkDue(string key,double seconds) {  // the ONE place the repeat gate keeps its last-written time
            var now                 = Clock.ElapsedMilliseconds;

            lock (LastWritten) {
                var due             = !LastWritten.TryGetValue(key,out var last) || now - last >= seconds * MillisecondsPerSecond;
                if (due) { LastWritten[key] = now; }

                return due;
            }
        }

        public static string Shown(object? value) {            // how a value appears inside a log line without breaking it
            var text             = value is null ? "null" : value.ToString()!;

            text                 = text.Replace("\r\n"," | ").Replace("\n"," | ").Replace("\r"," | ").Replace("CHECK OFF","CHECK_OFF");

            // A 200-character text becomes its first 160 characters plus "... (200 chars)".
            return text.Length > MaxShownLength ? text.Substring(0,MaxShownLength) + "... (" + text.Length + " chars)" : text;
        }

        private static readonly Dictionary<string,long>  LastWritten    = new Dictionary<string,long>();

        private static readonly Stopwatch         Clock           = Stopwatch.StartNew();

        internal const  double    StatusSeconds                        = 2d;                // how often a line that just says where the code is may appear
        
        internal const  int       MaxShownLength                       = 160;               // how much of an object's text goes into one log line

        private const   double    MillisecondsPerSecond                = 1000d;
    }
}
