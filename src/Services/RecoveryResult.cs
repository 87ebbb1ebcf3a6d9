/*
 * Carries a recovery attempt's success flag, its recovered flag and a message for the user.
 */
namespace JalroLor.Services
{
    public class RecoveryResult
    {
        public bool Success { get; set; }
        public bool IsRecovered { get; set; }
        public string UserMessage { get; set; }
    }
}
