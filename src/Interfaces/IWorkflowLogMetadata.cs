namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// Data a caller attaches to a WorkflowLog; the log records its step text.
    /// </summary>
    public interface IWorkflowLogMetadata
    {
        string ToMetadataStepText();
    }
}
