namespace SetupServerBootsrapGui.Bootstrapper
{
    /// <summary>
    /// Where the setup run stands.
    /// </summary>
    public enum SetupState
    {
        Prepare,
        Install,
        Finish,
        Cancel,
        FailedOnDowngrade,
        FailedOnOtherReason
    }
}
