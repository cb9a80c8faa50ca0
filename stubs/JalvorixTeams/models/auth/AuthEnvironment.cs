// Stand-in for the cloud client library's AuthEnvironment (the library is not in this repository).
// Callers name the environments in two ways (Development..., STUDIO_AUTH_V2_...): the other names follow
// the first one of the same value; members stay in ascending order of value, which keeps ToString() on
// the first name.
namespace JalvorixTeams.models.auth
{
    public enum AuthEnvironment
    {
        Development,
        STUDIO_AUTH_V2_DEV = Development,
        DevelopmentRelease,
        STUDIO_AUTH_V2_DEV_REL = DevelopmentRelease,
        Staging,
        STUDIO_AUTH_V2_STG = Staging,
        Release,
        Prod = Release,
        Production = Release,
        production = Release,

        /// <summary>The first sign-in service, still accepted as a deep-link host.</summary>
        STUDIO_AUTH_V1,
    }
}
