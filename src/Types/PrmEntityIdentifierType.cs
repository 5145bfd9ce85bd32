namespace cyviRix.Framework.Types
{
    /// <summary>
    /// The role an entity plays, kept in PrmEntityIdentifier.PrmEntityType.
    /// </summary>
    public enum PrmEntityIdentifierType
    {
        Undefined,
        Patient,
        Provider,
        AccountResponsibleParty,
        PrmUser,
        MedicalServiceProvider,
        Employer,
        InsuranceCarrier
    }

    /// <summary>
    /// Whether an entity's uid belongs to a person or a corporation.
    /// </summary>
    public enum PrmEntityBaseIdentifierType
    {
        Undefined,
        Person,
        Corporation
    }
}
