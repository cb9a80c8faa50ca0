/*
 * Wraps an array of key id strings that is passed in at construction.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class ReservedCurveKeyDto
{
    public ReservedCurveKeyDto(string[] keyIds)
    {
        KeyIds = keyIds;
    }

    public string[] KeyIds { get; set; }
}
