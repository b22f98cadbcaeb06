/*
 * These are reflection and XML helpers plus a sparse row of values. RflxStaticCall finds a static
 * method by assembly, type and name, invokes it, and returns null with a logged error whenever any
 * step fails. The XML helpers load text, from a file or a string, into a Mono.Xml SecurityParser.
 * DataTableEx stores values by column index.
 */
using System;
using System.IO;
using System.Reflection;
using Mono.Xml;

namespace Common
{
    public static class Utils
    {
        // Calls a static method of typeName in the named assembly; null when it cannot be reached.
        public static object RflxStaticCall(string typeName, string method, object[] args, string assemblyName)
        {
            try
            {
                Type type = Assembly.Load(new AssemblyName(assemblyName)).GetType(typeName);
                // Public and non-public static methods are both found. A name with several
                // overloads makes GetMethod throw, and the catch below turns that into null.
                MethodInfo info = type != null ? type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (info == null)
                {
                    ULogFile.sharedInstance.LogError("RflxStaticCall: {0}.{1} not found", typeName, method);
                    return null;
                }
                // An exception thrown by the called method arrives wrapped in
                // TargetInvocationException, so it is also logged and ends in null.
                return info.Invoke(null, args);
            }
            catch (Exception e)
            {
                ULogFile.sharedInstance.LogException(e);
                return null;
            }
        }
    }

    public static class MonoXmlUtils
    {
        public static SecurityParser LoadXml(string path)
        {
            return LoadXmlFromContent(File.ReadAllText(path));
        }

        public static SecurityParser LoadXmlFromContent(string text)
        {
            var parser = new SecurityParser();
            parser.LoadXml(text);
            return parser;
        }
    }

    // A row of values by column index.
    public class DataTableEx
    {
        object[] m_values = new object[0];

        public void Set<T>(int index, T value)
        {
            // Setting index 4 on an empty row grows the array to 5 entries, with the unset ones
            // null.
            if (index >= m_values.Length) Array.Resize(ref m_values, index + 1);
            m_values[index] = value;
        }

        public T Get<T>(int index)
        {
            // An index out of range, or a value of another type, gives default(T): 0 for int, null
            // for a class.
            return index < m_values.Length && m_values[index] is T ? (T)m_values[index] : default(T);
        }
    }
}
