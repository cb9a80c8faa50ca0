namespace Jalvorix.MotionEngine.Serialization;

/// <summary>
/// How the serializer's converters treat the data they are given.
/// </summary>
public enum ConverterPolicy
{
    Strict
}
