using System.Collections.Generic;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetSmoothingGroups
{
    public class SmoothingGroupInfo
    {
        public string Title { get; init; }
        public string Id { get; init; }
        public string Description { get; init; }

        public SmoothingGroupInfo() { }

        public SmoothingGroupInfo(string title, string id, string description)
        {
            Title = title;
            Id = id;
            Description = description;
        }
    }

    /// <summary>
    /// Null until something assigns it; Handle then returns null.
    /// </summary>
    public static List<SmoothingGroupInfo> Groups { get; set; }

    public static List<SmoothingGroupInfo> Handle()
    {
        // Returns the shared list itself, so callers that change it change it for everyone.
        return Groups;
    }
}
