/*
 * A nullable data holder for a password reset: email, old and new passwords, and an integer type.
 */
using System;

namespace NorbeTo.Models
{
    internal class ResetPasswordModel
    {
        public string? Email { get; set; }
        public string? OldPassword { get; set; }
        public string? NewPassword { get; set; }
        public int? Type { get; set; }
    }
}
