namespace RenesasManager.Enums
{
    /// <summary>
    /// Not used by the classes in these files.
    /// </summary>
    public enum SMStates
    {
        Initialize,
        ChangeModel,
        CreateModel,
        LoadModel,
        LoadBuffer,
        VerifyBuffer,
        Ready,
        Error,
        Disconnected
    }
}
