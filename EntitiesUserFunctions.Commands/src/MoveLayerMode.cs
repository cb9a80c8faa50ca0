/*
 * Selects moving a layer to a given index, or up or down.
 */
namespace EntitiesUserFunctions.Commands;

public enum MoveLayerMode
{
    MOVE_TO_INDEX,
    MOVE_UP,
    MOVE_DOWN,
}
