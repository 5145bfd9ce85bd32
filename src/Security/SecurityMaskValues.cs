namespace cyviRix.Framework.Security
{
    /// <summary>
    /// Permission values of the access control list (column permission).
    /// </summary>
    public enum SecurityMaskValues
    {
        Disabled = 0
    }
}
