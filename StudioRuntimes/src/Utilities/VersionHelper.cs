using System;

namespace StudioRuntimes.Utilities
{
    public static class VersionHelper
    {
        public static Version WithoutRevision(this Version version)
        {
            return new Version(version.Major, version.Minor, version.Build, 0);
        }
    }
}
