/*
 * Lists four upload outcomes; FAILURE_OTHER covers any other failure.
 */
namespace Com.Absolute.PS.CustomInstaller
{
    public enum UploadResult
    {
        SUCCESS,
        UNAUTHORIZED,
        ALREADY_REGISTERED,
        FAILURE_OTHER
    }
}
