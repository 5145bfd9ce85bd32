/*
 * Builds, once and on first use, the SimpleInjector container the task service resolves from. It
 * registers its own ICompositionRoot wrapper inside that container, so the creator factory it also
 * registers can be handed the root that created it. CompositionRootFactory works separately: it
 * makes a fresh container per database context, where unregistered concrete task types can be
 * built with that context injected.
 */
using System;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using SimpleInjector;
using SimpleInjector.Diagnostics;

namespace cyviRix.Framework.Util
{
    /// <summary>
    /// The one composition root the task service shares. It registers the task creator factory,
    /// which itself needs this root, hence the name.
    /// </summary>
    public static class CircularDependencyCompositionRootFactory
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so Create runs once even when several callers ask
        /// for the root at the same moment.
        /// </summary>
        private static readonly Lazy<ICompositionRoot> _compositionRoot = new Lazy<ICompositionRoot>(Create);

        public static ICompositionRoot GetCompositionRoot()
        {
            return _compositionRoot.Value;
        }

        private static ICompositionRoot Create()
        {
            var container = new Container();
            var compositionRoot = new CompositionRoot(container);
            // This self-registration is what lets SyncTaskInstanceCreatorFactory take an
            // ICompositionRoot in its constructor.
            container.RegisterInstance<ICompositionRoot>(compositionRoot);
            container.RegisterSingleton<ISyncTaskInstanceCreatorFactory, SyncTaskInstanceCreatorFactory>();
            container.RegisterSingleton<ICompositionRootFactory, CompositionRootFactory>();
            // Transient registration: every request gets a new creator, and the caller owns it and
            // must dispose it.
            container.Register<SyncTaskInstanceCreator>();
            // Without this suppression, SimpleInjector's diagnostics would report a disposable
            // transient that the container never disposes.
            container.GetRegistration(typeof(SyncTaskInstanceCreator)).Registration
                .SuppressDiagnosticWarning(DiagnosticType.DisposableTransientComponent, "The task service disposes each creator it asks for.");
            return compositionRoot;
        }
    }

    /// <summary>
    /// An ICompositionRoot over a SimpleInjector container.
    /// </summary>
    public class CompositionRoot : ICompositionRoot
    {
        private readonly Container _container;

        public CompositionRoot(Container container)
        {
            _container = container;
        }

        public T GetInstance<T>() where T : class
        {
            return _container.GetInstance<T>();
        }

        public object GetInstance(Type type)
        {
            return _container.GetInstance(type);
        }

        public void Dispose()
        {
            // Disposing the container also disposes the singletons it has created.
            _container.Dispose();
        }
    }

    public class CompositionRootFactory : ICompositionRootFactory
    {
        public ICompositionRoot CreateWcfCompositionRoot(IDBContext dbContext)
        {
            var container = new Container();
            // The [WcfDependencyInjection] task types are built without being registered one by one.
            container.Options.ResolveUnregisteredConcreteTypes = true;
            container.RegisterInstance(dbContext);
            return new CompositionRoot(container);
        }
    }
}
