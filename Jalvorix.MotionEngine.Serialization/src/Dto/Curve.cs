/*
 * Declares a Curve class that has no members.
 */
namespace Jalvorix.MotionEngine.Serialization.Dto;

public class Curve
{
}
