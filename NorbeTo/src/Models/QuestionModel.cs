/*
 * Nullable answers tied to an email: who-am-I text, age as an optional integer, learning source
 * and software.
 */
namespace NorbeTo.Models
{
    internal class QuestionModel
    {
        public string? Email { get; set; }
        public string? WhoAmI { get; set; }
        public int? Age { get; set; }
        public string? WhereToLearn { get; set; }
        public string? Software { get; set; }
    }
}
