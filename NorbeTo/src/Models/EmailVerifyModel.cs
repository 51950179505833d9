/*
 * A plain data holder that pairs an email with a verify code; both may be null.
 */
namespace NorbeTo.Models
{
    internal class EmailVerifyModel
    {
        public string? VerifyCode { get; set; }
        public string? Email { get; set; }
    }
}
