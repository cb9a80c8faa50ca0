/*
 * Describes one placement of an animation clip on a track: a fixed id, track id and clip, plus an
 * editable name, a time range, playback flags and an optional transition length in ticks.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.MotionEngine;

public class ClipSegment
{
	public readonly string Id;
	public readonly string TrackId;
	public readonly AnimationClip Clip;

	private string _name;
	public string Name
	{
		get => _name;
		set
		{
			// The setter keeps the constructor's rule, so Name is never null, empty or whitespace.
			ArgumentException.ThrowIfNullOrWhiteSpace(value);
			_name = value;
		}
	}
	public TimeRange Range { get; set; }
	public bool ApplyLoopMagic { get; set; }
	public bool ApplyClosedLoop { get; set; }
	public bool ApplyStartFromOrigin { get; set; }
	public bool ApplyLockAxis { get; set; }
	public long? TransitionTimeTicks { get; set; }

	public ClipSegment(string id, AnimationClip clip, string trackId, string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentNullException.ThrowIfNull(clip);
		ArgumentException.ThrowIfNullOrWhiteSpace(trackId);
		ArgumentException.ThrowIfNullOrWhiteSpace(name);

		Id = id;
		TrackId = trackId;
		Clip = clip;
		_name = name;
	}
}
