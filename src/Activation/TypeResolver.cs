using System;
using System.Reflection;

namespace Framework.Activation
{
    public static class TypeResolver
    {
        /// <summary>
        /// Resolves "Namespace.Type" or "Namespace.Type, Assembly", where Assembly may be a partial
        /// name; the assemblies already loaded are searched too.
        /// </summary>
        public static Type GetTypeWithPartialName(string typeName, bool throwOnError)
        {
            Type type = Type.GetType(typeName, false);
            if (type == null)
            {
                string[] parts = typeName.Split(',');
                string assemblyName = parts.Length > 1 ? parts[1].Trim() : null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assemblyName == null || string.Equals(assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        type = assembly.GetType(parts[0].Trim(), false);
                        if (type != null)
                            break;
                    }
                }
            }
            if (type == null && throwOnError)
                throw new TypeLoadException("Unable to resolve the type " + typeName);
            return type;
        }

        /// <summary>
        /// An instance of the type named by aqn, made through its parameterless constructor, which
        /// need not be public.
        /// </summary>
        public static object CreateInstance(string aqn)
        {
            return Activator.CreateInstance(GetTypeWithPartialName(aqn, true), true);
        }
    }
}
