/*
 * Holds one panel log line as a code, a time in JavaScript milliseconds and its text, and turns
 * lists of these into JSON. Codes and MinMaxTime summarise either one list or a dictionary of
 * named lists. FromLogs wraps either form into one object holding the local flag, the lists, the
 * distinct codes and the time range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MideDex.UniConfig
{
    internal class FireSystemLog
    {
        public FireSystemLog(int c, long t, string l)
        {
            code = c;
            time = t;
            log = l;
        }
        /// <summary>
        /// Public fields, so Json.NET writes them as code, time and log.
        /// </summary>
        public int code;
        public long time;
        public string log;
        /// <summary>
        /// Both ends start at the current time, so the range always includes now: logs at 1000 and
        /// 2000 with now at 5000 give [1000, 5000], and no logs give [now, now].
        /// </summary>
        public static long[] MinMaxTime(IEnumerable<FireSystemLog> logs)
        {
            long[] minmax = new long[] { DateTime.UtcNow.ToJSTime(), DateTime.UtcNow.ToJSTime() };
            foreach (FireSystemLog log in logs)
            {
                minmax[0] = Math.Min(minmax[0], log.time);
                minmax[1] = Math.Max(minmax[1], log.time);
            }
            return minmax;
        }
        public static long[] MinMaxTime(IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            long[] minmax = new long[] { DateTime.UtcNow.ToJSTime(), DateTime.UtcNow.ToJSTime() };
            foreach (var p in logs)
                foreach (FireSystemLog log in p.Value)
                {
                    minmax[0] = Math.Min(minmax[0], log.time);
                    minmax[1] = Math.Max(minmax[1], log.time);
                }
            return minmax;
        }
        /// <summary>
        /// A HashSet, so each code appears once however often it occurs.
        /// </summary>
        public static IEnumerable<int> Codes(IEnumerable<FireSystemLog> logs)
        {
            var all = new HashSet<int>();
            foreach (FireSystemLog log in logs)
            {
                all.Add(log.code);
            }
            return all;
        }
        public static IEnumerable<int> Codes(IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            var all = new HashSet<int>();
            foreach (var p in logs)
                foreach (FireSystemLog log in p.Value)
                {
                    all.Add(log.code);
                }

            return all;
        }
        /// <summary>
        /// A single list is placed under the key "_" so both overloads produce the same JSON shape.
        /// </summary>
        public static string FromLogs(bool isLocal, IEnumerable<FireSystemLog> logs)
        {
            return JsonConvert.SerializeObject(new
            {
                local = isLocal,
                files = new Dictionary<string, IEnumerable<FireSystemLog>>()
                {
                    { "_", logs },
                },
                codes = FireSystemLog.Codes(logs),
                time = FireSystemLog.MinMaxTime(logs)
            });
        }
        public static string FromLogs(bool isLocal, IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            return JsonConvert.SerializeObject(new
            {
                local = isLocal,
                files = logs,
                codes = FireSystemLog.Codes(logs),
                time = FireSystemLog.MinMaxTime(logs)
            });
        }
    }
}
