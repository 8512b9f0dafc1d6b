using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Elvetia.PDS.Framework;

namespace PdsHost
{
    /// <summary>
    /// Plays the host program: creates the COM class MwPDSCom as CreateObject would, then reads one call
    /// a line from standard input (method name and arguments separated by tabs) and invokes it on IPdsCom.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Type comType = typeof(Pds).Assembly.GetTypes()
                .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(a => a.Value == "MwPDSCom"));
            object pds = Activator.CreateInstance(comType);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] parts = line.Split('\t');
                try
                {
                    Call(pds, parts[0].Trim(), parts.Skip(1).ToArray());
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Console.WriteLine("ERROR\t" + inner.GetType().Name + ": " + inner.Message);
                }
                Console.Out.Flush();
            }
            if (pds is IDisposable d)
                d.Dispose();
            return 0;
        }

        private static void Call(object target, string name, string[] values)
        {
            // IPdsCom first; the class interface (AutoDual) exposes the other public members too.
            MethodInfo method = typeof(IPdsCom).GetMethods().Concat(target.GetType().GetMethods())
                .Where(m => m.Name == name && m.GetParameters().Length >= values.Length)
                .OrderBy(m => m.DeclaringType == typeof(IPdsCom) ? 0 : 1).ThenBy(m => m.GetParameters().Length).FirstOrDefault();
            if (method == null)
                throw new MissingMethodException("IPdsCom", name);
            ParameterInfo[] pars = method.GetParameters();
            object[] callArgs = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                Type type = pars[i].ParameterType.IsByRef ? pars[i].ParameterType.GetElementType() : pars[i].ParameterType;
                if (i < values.Length)
                    callArgs[i] = ParseArgument(values[i], type);
                else if (pars[i].HasDefaultValue)
                    callArgs[i] = pars[i].DefaultValue;
                else
                    callArgs[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            object result = method.Invoke(target, callArgs);
            if (method.ReturnType != typeof(void))
                Print(result);
            for (int i = 0; i < pars.Length; i++)
                if (pars[i].ParameterType.IsByRef)
                    Print(callArgs[i]);
        }

        private static object ParseArgument(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            if (type == typeof(object)) // a COM VARIANT: @file gives the file's bytes, a|b|c an array of texts
                return value.StartsWith("@") ? (object)System.IO.File.ReadAllBytes(value.Substring(1)) : value.Split('|');
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            if (type.IsArray)
            {
                string[] items = value.Split('|');
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ParseArgument(items[i], type.GetElementType()), i);
                return array;
            }
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Print(object value)
        {
            if (value is byte[] bytes)
                Console.WriteLine(Convert.ToBase64String(bytes));
            else if (value is IEnumerable items && !(value is string))
                foreach (object item in items)
                    Console.WriteLine(item);
            else
                Console.WriteLine(value);
        }
    }
}
