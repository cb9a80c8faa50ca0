/*
 * Lists three skeleton choices, written to JSON as their enum names. Each is tagged by an Option
 * attribute with a label and a description of scaling, spine joint count and naming.
 */
using System.Text.Json.Serialization;

namespace Jalvorix.AnimationEditor.Server.models;

[JsonConverter(typeof(JsonStringEnumConverter<Skeleton>))]
public enum Skeleton
{
    [Option("Default", "Scaled Newton character with 4 spine joints and Jalvorix naming")] Newton,

    [Option("Mixamo", "Non-scaled Stickton character with 3 spine joints and HumanIK naming")]
    Mixamo,

    [Option("HumanIK", "Non-scaled Stickton character with 4 spine joints and HumanIK naming")]
    HumanIK
}
