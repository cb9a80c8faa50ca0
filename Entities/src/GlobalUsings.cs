// Code of this part names the namespace Entities.Persistence.IWorld as "IWorld.X" (IWorld.WorldBase,
// IWorld.IWorldOfEntities, IWorld.PairedSensorhubDevice<T>, ...) from outside Entities.Persistence.
global using IWorld = Entities.Persistence.IWorld;
