/*
 * Publishes the fixed catalogue of smoothing groups a client may choose, each with a display
 * title, an id and a description. Handle hands back the shared static list itself.
 */
using System.Collections.Generic;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetSmoothingGroups
{
    public class SmoothingGroupInfo
    {
        public string Title { get; init; }
        public string Id { get; init; }
        public string Description { get; init; }

        /// <summary>
        /// Leaves all three properties null until init setters fill them.
        /// </summary>
        public SmoothingGroupInfo() { }

        public SmoothingGroupInfo(string title, string id, string description)
        {
            Title = title;
            Id = id;
            Description = description;
        }
    }

    /// <summary>
    /// The group ids SetSmoothingSegment accepts, in the order it checks them.
    /// </summary>
    public static List<SmoothingGroupInfo> Groups { get; set; } =
    [
        new SmoothingGroupInfo("Full body", "_fullbody", "Smooths every animated bone"),
        new SmoothingGroupInfo("Hands", "_hands", "Smooths the arms, hands and fingers"),
        new SmoothingGroupInfo("Body", "_body", "Smooths the body, spine, legs and arms"),
        new SmoothingGroupInfo("Upper body", "_upperbody", "Smooths the upper body"),
        new SmoothingGroupInfo("Lower body", "_lowerbody", "Smooths the lower body"),
    ];

    /// <summary>
    /// The same list instance is returned on every call, so a caller that edits it, or code that
    /// replaces Groups, changes what later calls see.
    /// </summary>
    public static List<SmoothingGroupInfo> Handle()
    {
        return Groups;
    }
}
