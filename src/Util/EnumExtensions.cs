using System;
using System.ComponentModel;
using System.Reflection;

namespace cyviRix.Framework.Util
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The [Description] text of the value where one is set, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description != null ? description.Description : value.ToString();
        }
    }
}
