/*
 * Hands out ISyncTaskInstanceCreator objects by resolving SyncTaskInstanceCreator from the
 * composition root given at construction.
 */
using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Service
{
    public class SyncTaskInstanceCreatorFactory : ISyncTaskInstanceCreatorFactory
    {
        private readonly ICompositionRoot _compositionRoot;

        public SyncTaskInstanceCreatorFactory(ICompositionRoot compositionRoot)
        {
            _compositionRoot = compositionRoot;
        }

        public ISyncTaskInstanceCreator Create()
        {
            return _compositionRoot.GetInstance<SyncTaskInstanceCreator>();
        }
    }
}
