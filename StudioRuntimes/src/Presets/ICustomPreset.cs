/*
 * A preset that also carries creation and modification times and the id of its creator.
 */
using JalvorixTeams.models.ValueObjects;
using System;

namespace StudioRuntimes.Presets
{
    public interface ICustomPreset : IStudioPreset, IEquatable<IStudioPreset>
    {
        long CreatedAt { get; }
        long LastModified { get; }
        UserId CreatedBy { get; }
    }
}
