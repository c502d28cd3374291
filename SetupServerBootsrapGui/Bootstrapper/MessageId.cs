namespace SetupServerBootsrapGui.Bootstrapper
{
    /// <summary>
    /// First field of a warning an install step sends to the bootstrapper.
    /// </summary>
    public enum MessageId
    {
        /// <summary>
        /// The second field is shown to the user in a message box.
        /// </summary>
        MessageBox
    }
}
