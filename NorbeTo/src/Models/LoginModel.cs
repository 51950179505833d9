/*
 * A data holder for email and password credentials; both properties may be null.
 */
namespace NorbeTo.Models
{
    internal class LoginModel
    {
        public string? Email { get; set; }
        public string? Password { get; set; }
    }
}
