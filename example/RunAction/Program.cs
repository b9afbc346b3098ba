/*
 * Runs one custom action from the command line the way Windows Installer would. It searches the
 * CustomActions assembly for a public static method that carries CustomActionAttribute and has the
 * name given as the first argument. The remaining arguments become a Session's properties. The
 * action's ActionResult is printed and turned into the exit code: 0 for Success, 1 for any other
 * result, and 2 when no such action exists.
 */
using CustomActionEldalin;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RunAction
{
    /// <summary>
    /// Does Windows Installer's part: RunAction.exe ACTION [PROPERTY=value ...] calls the custom
    /// action ACTION with a Session holding the given properties.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // The args.Length check sits inside the predicate, so a call with no arguments matches
            // nothing and ends with exit code 2 instead of an index error.
            MethodInfo action = typeof(CustomActions).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => args.Length > 0 && m.Name == args[0] && m.IsDefined(typeof(CustomActionAttribute), false));
            if (action == null)
            {
                Console.Error.WriteLine("Unknown custom action: {0}", args.Length > 0 ? args[0] : "(none given)");
                return 2;
            }

            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string arg in args.Skip(1))
            {
                int equals = arg.IndexOf('=');
                // The argument is split at its first '=', so "A=b=c" sets A to "b=c". An argument
                // with no '=' sets a property of that name to "". A name given twice keeps its
                // last value.
                properties[equals < 0 ? arg : arg.Substring(0, equals)] = equals < 0 ? "" : arg.Substring(equals + 1);
            }

            ActionResult result = (ActionResult)action.Invoke(null, new object[] { new Session(properties) });
            Console.WriteLine("ActionResult: {0}", result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
