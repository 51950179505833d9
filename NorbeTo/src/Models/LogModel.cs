/*
 * A nullable data holder for one log entry: user id, prompt, image width and height, model type
 * and output URL.
 */
namespace NorbeTo.Models
{
    internal class LogModel
    {
        public int? UserId { get; set; }
        public string? Prompt { get; set; }
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        public string? ModelType { get; set; }
        public string? OutUrl { get; set; }
    }
}
