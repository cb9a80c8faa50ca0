/*
 * UpdateType levels spaced by 100 from MANDATORY at 0, and three StudioVersionExceptionType kinds.
 */
namespace StudioRuntimes
{
    public enum UpdateType
    {
        MANDATORY = 0,
        RECOMMENDED = 100,
        OPTIONAL = 200,
    }
    public enum StudioVersionExceptionType
    {
        HttpError,
        JsonError,
        UnknownError,
    }
}
