using System;
using System.ServiceModel;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Security;
using Framework.Activation;

namespace cyviRix.Framework.Service
{
    [ServiceContract]
    [ServiceKnownType(typeof(DBContext))]
    [ServiceKnownType(typeof(PrmDataSetSerializer))]
    public interface ISyncTaskManager
    {
        /// <summary>
        /// Runs the task named by taskType ("Namespace.Type, Assembly") and returns its result.
        /// </summary>
        [OperationContract]
        object StartTask(IDBContext dbContext, string taskType, object[] parameters);
    }

    /// <summary>
    /// The task service: builds each task through a creator and runs it for the signed-in session.
    /// </summary>
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class SyncTaskManager : ISyncTaskManager
    {
        private readonly ISyncTaskInstanceCreatorFactory _syncTaskInstanceCreatorFactory;

        public SyncTaskManager(ISyncTaskInstanceCreatorFactory syncTaskInstanceCreatorFactory)
        {
            _syncTaskInstanceCreatorFactory = syncTaskInstanceCreatorFactory;
        }

        public object StartTask(IDBContext dbContext, string taskType, object[] parameters)
        {
            Type type = TypeResolver.GetTypeWithPartialName(taskType, true);
            using (ISyncTaskInstanceCreator creator = _syncTaskInstanceCreatorFactory.Create())
            {
                var task = (SecuredSyncTask)creator.Create(dbContext, type);
                SecurityManager.VerifyAuthenticated();
                return task.Start(dbContext, parameters ?? new object[0]);
            }
        }
    }
}
