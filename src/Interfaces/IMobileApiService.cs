using System;

namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// Issues the JSON web tokens of the mobile API; handed in by the host through
    /// SecurityManager.Init(IMobileApiService).
    /// </summary>
    public interface IMobileApiService
    {
        string GetJsonWebToken(Guid userUid, string remoteSessionId, string workstation, string server, string database, bool isReplicationDb);
    }
}
