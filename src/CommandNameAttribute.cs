/*
 * Attaches a command string and CommandFlags to enum fields and finds them again by reflection:
 * Parse scans an enum's public static fields for an attribute whose Command matches, and Does
 * tests the found flags.
 */
using System;
using System.Reflection;

namespace MideDex.UniConfig
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    class CommandNameAttribute : Attribute
    {
        public CommandNameAttribute(string command, CommandFlags flags = CommandFlags.None)
        {
            this.Command = command;
            this.Flags = flags;
        }

        public static T Parse<T>(string command, out CommandNameAttribute attr)
            where T : struct
        {
            T ret = default(T);
            attr = null;

            if (command == null)
                return ret;

            foreach (FieldInfo fi in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                CommandNameAttribute cna = fi.GetCustomAttribute<CommandNameAttribute>();
                // Both sides are lowered, so matching ignores case; the first matching field wins,
                // and no match leaves default(T) and a null attribute.
                if (cna != null && cna.Command.ToLower() == command.ToLower())
                {
                    ret = (T)fi.GetValue(null);
                    attr = cna;
                    break;
                }
            }

            return ret;
        }

        public bool Does(CommandFlags flags)
        {
            // HasFlag is true only when every bit of the given flags is set.
            return this.Flags.HasFlag(flags);
        }

        public CommandFlags Flags
        {
            get;
            private set;
        }

        public string Command
        {
            get;
            private set;
        }
    }
}
