#region Using Directives

using System;

#endregion Using Directives

namespace cyviRix.Framework.CustomAttributes
{
    /// <summary>
    /// Marks a task class that the task service builds through a WCF composition root, which
    /// injects the call's IDBContext into its constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class WcfDependencyInjectionAttribute : Attribute
    {
    }
}
