using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Entities;
using Entities.Components;
using Entities.Enumerators;
using Entities.Exporters;
using Serilog;

namespace EntitiesExporters.Exporters.CSV
{
    /// <summary>
    /// Writes the sampled animation as a table: one row per exported frame, a Time column in
    /// seconds, then for every joint (each non-mesh entity of the exported hierarchy, depth first)
    /// three columns (X, Y, Z) per value kind chosen in the export options: world position in
    /// metres, linear velocity and acceleration, angular velocity and acceleration in radians per
    /// second. Rates are differences to the previous frame, so they are zero on the first frame.
    /// </summary>
    public class CSVExporter : ExporterBase
    {
        private static readonly string[] s_axes = { "X", "Y", "Z" };

        private CSVOptions _csvOptions;
        private readonly List<JointTrack> _tracks = new List<JointTrack>();
        private readonly Dictionary<Guid, List<JointTrack>> _tracksByRoot = new Dictionary<Guid, List<JointTrack>>();
        private readonly List<double> _frameTimes = new List<double>();

        public CSVExporter(ILogger logger) : base(logger)
        {
        }

        private class JointTrack
        {
            public string Name;
            public Entity Entity;
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Quaternion> Rotations = new List<Quaternion>();
        }

        protected override void InitializeExport(Entities.Persistence.World world)
        {
            base.InitializeExport(world);

            var options = ExportTask.Options;
            _csvOptions = new CSVOptions(options.CSVPosition, options.CSVVelocity, options.CSVAngularVelocity,
                options.CSVAcceleration, options.CSVAngularAcceleration);
            _tracks.Clear();
            _tracksByRoot.Clear();
            _frameTimes.Clear();
        }

        protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
        {
            if (_tracksByRoot.ContainsKey(rootEntity.guid))
                return;

            var tracks = new List<JointTrack>();
            foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
            {
                if (IsInsideMesh(entity, rootEntity))
                    continue;

                tracks.Add(new JointTrack { Name = GetMappedEntityName(entity), Entity = entity });
            }

            _tracksByRoot.Add(rootEntity.guid, tracks);
            _tracks.AddRange(tracks);
        }

        /// <summary>Mesh entities, and everything below them, are not joints.</summary>
        private static bool IsInsideMesh(Entity entity, Entity rootEntity)
        {
            for (var current = entity; current != null; current = current == rootEntity ? null : current.parent)
            {
                if (current.GetComponentWithInterface<IMeshComponent>() != null)
                    return true;
            }

            return false;
        }

        protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
        {
            if (!_tracksByRoot.TryGetValue(rootEntity.guid, out var tracks))
                return;

            // Every root adds one sample per frame; the first root to reach a new frame adds its time.
            if (tracks.Count > 0 && tracks[0].Positions.Count == _frameTimes.Count)
                _frameTimes.Add(time * 0.001);

            foreach (var track in tracks)
            {
                track.Positions.Add(track.Entity.transform.position);
                track.Rotations.Add(track.Entity.transform.rotation);
            }
        }

        protected override void AnimationEnd(Entity rootEntity)
        {
        }

        protected override string GetFileExtension()
        {
            return ".csv";
        }

        protected override void SaveToFile(string finalFilePath)
        {
            File.WriteAllText(finalFilePath, BuildTable());
        }

        private IEnumerable<ValueType> SelectedValueTypes()
        {
            if (_csvOptions.usePosition) yield return ValueType.Position;
            if (_csvOptions.useVelocity) yield return ValueType.Velocity;
            if (_csvOptions.useAngularVelocity) yield return ValueType.AngularVelocity;
            if (_csvOptions.useAcceleration) yield return ValueType.Acceleration;
            if (_csvOptions.useAngularAcceleration) yield return ValueType.AngularAcceleration;
        }

        private string BuildTable()
        {
            var valueTypes = SelectedValueTypes().ToArray();
            var prefixRoot = _tracksByRoot.Count > 1;
            var builder = new StringBuilder();

            builder.Append("Time");
            foreach (var track in _tracks)
            {
                var name = prefixRoot ? $"{track.Entity.root.name}/{track.Name}" : track.Name;
                foreach (var valueType in valueTypes)
                {
                    foreach (var axis in s_axes)
                        builder.Append(',').Append(name).Append('_').Append(valueType).Append('_').Append(axis);
                }
            }
            builder.AppendLine();

            for (int frame = 0; frame < _frameTimes.Count; frame++)
            {
                builder.Append(Format(_frameTimes[frame]));
                foreach (var track in _tracks)
                {
                    foreach (var valueType in valueTypes)
                    {
                        var value = GetValue(track, frame, valueType);
                        builder.Append(',').Append(Format(value.X))
                               .Append(',').Append(Format(value.Y))
                               .Append(',').Append(Format(value.Z));
                    }
                }
                builder.AppendLine();
            }

            return builder.ToString();
        }

        private Vector3 GetValue(JointTrack track, int frame, ValueType valueType)
        {
            switch (valueType)
            {
                case ValueType.Position:
                    return track.Positions[frame];
                case ValueType.Velocity:
                    return Velocity(track, frame);
                case ValueType.AngularVelocity:
                    return AngularVelocity(track, frame);
                case ValueType.Acceleration:
                    return frame == 0 ? Vector3.Zero : (Velocity(track, frame) - Velocity(track, frame - 1)) / FrameDelta(frame);
                case ValueType.AngularAcceleration:
                    return frame == 0 ? Vector3.Zero : (AngularVelocity(track, frame) - AngularVelocity(track, frame - 1)) / FrameDelta(frame);
                default:
                    throw new NotImplementedException(valueType.ToString());
            }
        }

        private float FrameDelta(int frame)
        {
            return (float)(_frameTimes[frame] - _frameTimes[frame - 1]);
        }

        private Vector3 Velocity(JointTrack track, int frame)
        {
            if (frame == 0)
                return Vector3.Zero;

            return (track.Positions[frame] - track.Positions[frame - 1]) / FrameDelta(frame);
        }

        /// <summary>The world-space rotation from the previous frame, as axis times angle per second.</summary>
        private Vector3 AngularVelocity(JointTrack track, int frame)
        {
            if (frame == 0)
                return Vector3.Zero;

            var delta = Quaternion.Normalize(track.Rotations[frame] * Quaternion.Inverse(track.Rotations[frame - 1]));
            // The shorter way round.
            if (delta.W < 0)
                delta = Quaternion.Negate(delta);

            var sinHalfAngle = new Vector3(delta.X, delta.Y, delta.Z).Length();
            if (sinHalfAngle < 1e-7f)
                return Vector3.Zero;

            var angle = 2f * MathF.Atan2(sinHalfAngle, delta.W);
            var axis = new Vector3(delta.X, delta.Y, delta.Z) / sinHalfAngle;
            return axis * (angle / FrameDelta(frame));
        }

        private static string Format(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
