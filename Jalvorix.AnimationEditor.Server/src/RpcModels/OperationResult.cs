/*
 * Generic success or failure reply; Ok and Failed build a new instance each time they are used.
 */
namespace Jalvorix.AnimationEditor.Server.RpcModels;

public class OperationResult
{
    public bool IsSuccessful { get; init; } = false;
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// A new object is created on every access, so callers never share or alter one common
    /// instance.
    /// </summary>
    public static OperationResult Ok => new OperationResult() { IsSuccessful = true };
    public static OperationResult Failed(string errorMessage) => new OperationResult()
    {
        IsSuccessful = false,
        ErrorMessage = errorMessage
    };

    public override string ToString()
    {
        // Formats as "<OpResult: True, >" when ErrorMessage is null.
        return $"<OpResult: {IsSuccessful}, {ErrorMessage}>";
    }
}
