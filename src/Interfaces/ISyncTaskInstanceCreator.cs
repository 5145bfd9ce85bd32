using System;

namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// Builds one task instance; disposing the creator releases the task and what built it.
    /// </summary>
    public interface ISyncTaskInstanceCreator : IDisposable
    {
        object Create(IDBContext dbContext, Type type);
    }

    public interface ISyncTaskInstanceCreatorFactory
    {
        ISyncTaskInstanceCreator Create();
    }

    /// <summary>
    /// A dependency-injection container.
    /// </summary>
    public interface ICompositionRoot : IDisposable
    {
        T GetInstance<T>() where T : class;

        object GetInstance(Type type);
    }

    public interface ICompositionRootFactory
    {
        /// <summary>
        /// A new root that builds [WcfDependencyInjection] types with dbContext injected.
        /// </summary>
        ICompositionRoot CreateWcfCompositionRoot(IDBContext dbContext);
    }
}
