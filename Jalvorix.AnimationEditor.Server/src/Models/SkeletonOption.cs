/*
 * An immutable skeleton choice, made of name, value and description.
 */
namespace Jalvorix.AnimationEditor.Server.models;

public record SkeletonOption(string Name, string Value, string Description);
