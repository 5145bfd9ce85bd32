using System;

namespace cyviRix.Framework.Exceptions
{
    /// <summary>
    /// The session has no signed-in user.
    /// </summary>
    [Serializable]
    public class NotAuthenticatedException : ApplicationException
    {
        public NotAuthenticatedException(string message) : base(message)
        {
        }
    }
}
