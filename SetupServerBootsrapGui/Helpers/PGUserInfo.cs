namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Result of <see cref="PgsqlHelper.CheckConnection"/>: whether the login worked and the role's rights.
    /// </summary>
    public class PGUserInfo
    {
        public string User { get; set; }

        public bool IsSuperUser { get; set; }

        public bool IsCreateDb { get; set; }

        public bool IsCanLogin { get; set; }

        public bool Result { get; set; }

        public string ErrorMessage { get; set; }
    }
}
