/*
 * Lists gate fit modes; None is -1, so Vertical starts at zero.
 */
namespace Entities.Components
{
    public enum CameraGateFit
    {
        None = -1, Vertical = 0, Horizontal = 1, Fill = 2, Overscan = 3
    }    
}
