namespace RenesasManager.Enums
{
    /// <summary>
    /// States of the update state machine that RenesasService runs for each nest.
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
