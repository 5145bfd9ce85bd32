using System;

namespace cyviRix.Framework.Exceptions
{
    /// <summary>
    /// Raised for a fault a developer must fix, such as badly formed input from the program itself.
    /// </summary>
    [Serializable]
    public class DeveloperException : ApplicationException
    {
        public DeveloperException(string message) : base(message)
        {
        }
    }
}
