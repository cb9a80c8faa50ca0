// Stand-in for the cloud client library's AuthEnvironment (the library is not in this repository).
// Callers name the environments in two ways (Development..., STUDIO_AUTH_V2_...): the later names are
// the same values as the first ones.
namespace JalvorixTeams.models.auth
{
    public enum AuthEnvironment
    {
        Development,
        DevelopmentRelease,
        Staging,
        Release,
        /// <summary>The first sign-in service, still accepted as a deep-link host.</summary>
        STUDIO_AUTH_V1,

        STUDIO_AUTH_V2_DEV = Development,
        STUDIO_AUTH_V2_DEV_REL = DevelopmentRelease,
        STUDIO_AUTH_V2_STG = Staging,
        Prod = Release,
        Production = Release,
        production = Release,
    }
}
