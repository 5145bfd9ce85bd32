/*
 * Pairs a Guid with a Type, adds a serializable twin that stores the type as a string, and
 * converts lists of that string form back into the typed form.
 */
using System;
using System.Collections.Generic;
using Framework.Activation;

namespace cyviRix.Framework.Types
{
    public class InstanceUidWithObjectType
    {
        public Type ObjectType { get; set; }
        public Guid Uid { get; set; }
    }

    [Serializable]
    public class SerializeableInstanceUidWithObjectType
    {
        public string ObjectType { get; set; }
        public Guid Uid { get; set; }
    }

    public static class InstanceUidWithObjectTypeConversion
    {
        public static List<T> ToUidWithObjectTypeList<T>(List<SerializeableInstanceUidWithObjectType> inList)
            where T : InstanceUidWithObjectType
        {
            // ConvertAll keeps the input's order and count; a null list throws
            // NullReferenceException.
            return inList.ConvertAll(ConvertInstanceUidWithObjectTypeInstance<T>);
        }

        public static T ConvertInstanceUidWithObjectTypeInstance<T>(SerializeableInstanceUidWithObjectType serializableInstance)
            where T : InstanceUidWithObjectType
        {
            // The constraint does not demand new(), so T must still have a public parameterless
            // constructor or Activator throws at run time.
            var instance = (T) Activator.CreateInstance(typeof(T));
            instance.ObjectType = TypeResolver.GetTypeWithPartialName(serializableInstance.ObjectType, true);
            instance.Uid = serializableInstance.Uid;
            return instance;
        }
    }
}
