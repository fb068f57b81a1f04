namespace Core.User.Common.Models
{
    /// <summary>
    /// The outcome of unlocking one account, or of enabling or disabling a just-in-time account.
    /// </summary>
    public class UnlockAccount
    {
        public string AccountId { get; set; }
        public bool Success { get; set; }
        public string SamAccountName { get; set; }
    }
}
