/*
 * Holds user-facing error messages as static strings. Four are settable public fields, and only
 * NetworkUnavailable is readonly.
 */
namespace NorbeTo.Core;
public static class ErrorDescriptor
{
    public static string GenericError = "Unexpected error occured, please try again or contact support";
    public static string RequestUnauthorized = "User session is expired, please sign in again";
    public static string ImageGenerationFailed = "Image generation failed, please try again or contact support";
    public static string OperationCancelled = "Operation was cancelled by the user";
    public static readonly string NetworkUnavailable = "Unable to connect to the server. Check your Internet connection and try again.";
}
