namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// What StatusChanged reports: the text for the user, whether commands may run, and the verdict
    /// for the log.
    /// </summary>
    public sealed class LicenseStatus
    {
        public LicenseStatus(string text, bool isValid, string statusText)
        {
            Text = text;
            IsValid = isValid;
            StatusText = statusText;
        }

        public string Text { get; }
        public bool IsValid { get; }
        public string StatusText { get; }
    }
}
