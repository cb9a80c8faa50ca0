/*
 * Serializable base holding current and local time; MessagePack keys the members by property name.
 */
using MessagePack;

namespace Entities.Animation.Layers.PostProcess;

[MessagePackObject(true)]
public abstract class BaseRuntimeData
{
	public float currentTime { get; set; }

	public float localTime { get; set; }
}
