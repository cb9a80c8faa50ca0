/*
 * Lists render modes; MeshAndLines (3) equals Mesh (1) bitwise-or Lines (2).
 */
namespace Entities.Components
{
    public enum EntityRenderMode
    {
        Disabled = 0,
        Mesh = 1,
        Lines = 2,
        MeshAndLines = 3
    }
}
