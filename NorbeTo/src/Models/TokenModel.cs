/*
 * Holds a single nullable token string and nothing else.
 */
namespace NorbeTo.Models
{
    internal class TokenModel
    {
        public string? Token { get; set; }
    }
}
