/*
 * A data holder for a registration record with credentials, verify code, verification and
 * activation flags, and audit fields; every property except CreatedOn is nullable.
 */
using System;

namespace NorbeTo.Models
{
    internal class RegisterModel
    {
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? verifyCode { get; set; }
        public bool? IsVerify { get; set; }
        public bool? IsActive { get; set; }
        public DateTime? LastLogin { get; set; }
        public string? CreatedBy {  get; set; }
        /// <summary>
        /// Set to local time, not UTC, each time an instance is constructed.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.Now;
        public DateTime? UpdatedOn { get; set; }
        public string? UpdatedBy { get; set; }
    }
}
