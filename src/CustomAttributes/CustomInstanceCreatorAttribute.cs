#region Using Directives

using System;

#endregion Using Directives

namespace cyviRix.Framework.CustomAttributes
{
    /// <summary>
    /// Used to mark a class which has a creator
    /// different from the Framework creator. It
    /// is generally used within the configuration
    /// which defines how a generic class is to
    /// be constructed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
    public sealed class CustomInstanceCreatorAttribute : Attribute
    {
        #region Constructor

        public CustomInstanceCreatorAttribute(Type Creator)
        {
            this.Creator = Creator;
        }

        #endregion

        #region Public Properties

        public Type Creator
        {
            get;
            private set;
        }

        #endregion
    }
}
