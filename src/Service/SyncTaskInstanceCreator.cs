/*
 * Creates a sync task object for a given type and later disposes it. Types carrying
 * WcfDependencyInjectionAttribute are resolved from a new WCF composition root built for the
 * database context. Any other type is built through Activator and flags the creator as legacy.
 * Dispose releases the created object if it is disposable, then the composition root if one was
 * made.
 */
using System;
using System.Reflection;
using cyviRix.Framework.CustomAttributes;
using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Service
{
    public class SyncTaskInstanceCreator : ISyncTaskInstanceCreator, IDisposable
    {
        private readonly ICompositionRootFactory _compositionRootFactory;
        private ICompositionRoot _compositionRoot;
        private object _instance;

        public bool IsLegacyType { get; protected set; }

        public SyncTaskInstanceCreator(ICompositionRootFactory compositionRootFactory)
        {
            _compositionRootFactory = compositionRootFactory;
        }

        public object Create(IDBContext dbContext, Type type)
        {
            var wcfAttribute = type.GetCustomAttribute<WcfDependencyInjectionAttribute>();

            if (wcfAttribute != null)
            {
                return CreateInstance(dbContext, type);
            }


            // Only the Activator path sets this, and this class never clears it, so once true it
            // stays true for later Create calls on the same creator.
            IsLegacyType = true;

            return CreateLegacyInstance(type);
        }

        private object CreateInstance(IDBContext dbContext, Type type)
        {
            // Each call overwrites _compositionRoot and _instance, so Dispose releases only those
            // from the most recent Create.
            _compositionRoot = _compositionRootFactory.CreateWcfCompositionRoot(dbContext);

            _instance = _compositionRoot.GetInstance(type);

            return _instance;
        }

        private object CreateLegacyInstance(Type type)
        {
            // The false argument limits Activator to a public parameterless constructor; a type
            // without one throws.
            _instance = Activator.CreateInstance(type, false);

            return _instance;
        }

        public void Dispose()
        {
            if (_instance is IDisposable disposableInstance)
            {
                disposableInstance.Dispose();
            }

            _compositionRoot?.Dispose();
        }
    }
}
