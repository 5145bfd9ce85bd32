using System;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// Runs the code of its using block as the given user, and restores the previous one.
    /// </summary>
    public class KnownUserCall : IDisposable
    {
        private readonly Guid _previousUser;

        public KnownUserCall(Guid user)
        {
            _previousUser = ServerRuntimeContext.CurrentRuntimeContext.CurrentUser;
            ServerRuntimeContext.CurrentRuntimeContext.CurrentUser = user;
        }

        public void Dispose()
        {
            ServerRuntimeContext.CurrentRuntimeContext.CurrentUser = _previousUser;
        }
    }
}
