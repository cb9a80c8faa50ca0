/*
 * Reads embedded manifest resources of an assembly: it lists their names through an optional
 * predicate, and it loads one resource as text, which is returned as is or passed through a
 * caller's mapping function. A missing resource raises InvalidOperationException naming the path
 * instead of handing a null stream to StreamReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Jalvorix.MotionEngine.Common
{
    public static class AssemblyExtensions
    {
        public static IEnumerable<string> GetResourceNames(this Assembly assembly, Func<string, bool>? filter = null)
        {
            // With no filter, every resource name is kept.
            return assembly.GetManifestResourceNames().Where(filter ?? (_ => true));
        }

        public static string GetResource(this Assembly assembly, string resourcePath)
        {
            using var stm = new StreamReader(assembly.GetManifestResourceStream(resourcePath)
                ?? throw new InvalidOperationException("No resource found at " + resourcePath));
            var json = stm.ReadToEnd();
            return json;

        }

        public static T GetResource<T>(this Assembly assembly, string resourcePath, Func<string, T> map)
        {
            using var stm = new StreamReader(assembly.GetManifestResourceStream(resourcePath)
                ?? throw new InvalidOperationException("No resource found at " + resourcePath));
            var json = stm.ReadToEnd();
            return map(json);
        }
    }
}
