/*
 * Three severity labels used to tag trace output.
 */
namespace Core.Constants
{
    public class TraceCategories
    {
        public const string MESSAGE = "Message";
        public const string WARNING = "Warning";
        public const string ERROR = "Error";
    }
}
