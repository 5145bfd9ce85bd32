/*
 * Gives SyncTaskManager a parameterless constructor by fetching its
 * ISyncTaskInstanceCreatorFactory from the composition root that
 * CircularDependencyCompositionRootFactory returns, so callers need not supply one.
 */
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;

namespace cyviRix.Framework.Service
{
    public class LegacySyncTaskManager : SyncTaskManager
    {
        public LegacySyncTaskManager() : base(GetSyncTaskInstanceCreatorFactory())
        {
        }

        private static ISyncTaskInstanceCreatorFactory GetSyncTaskInstanceCreatorFactory()
        {
            var compositionRoot = CircularDependencyCompositionRootFactory.GetCompositionRoot();
            return compositionRoot.GetInstance<ISyncTaskInstanceCreatorFactory>();
        }
    }
}
