/*
 * Round-trip tests for the exporters and importers. A small actor with a one-second clip is built
 * with SharpGLTF, written to GLB in memory and read back through the glTF importer. It is then
 * exported to glTF, CSV, BVH or FBX, and the written file is read back and checked. Export fills
 * an ExportTask, lets it pick the entities the clip animates, runs the exporter matching the
 * format and returns the one file written. Each test instance owns its own temporary directory,
 * which Dispose deletes, so a test never finds another test's file there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Pipeline;
using Entities.Persistence;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntitiesExporters.Export;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using EntitiesExporters.Importers;
using EntitiesExporters.Importers.FBX;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace Program.Tests.EntitiesExporters;

public class ExportersTests : IDisposable
{
    /// <summary>
    /// A rotation of 0.9 rad about the normalized axis (1,2,3). Its X, Y and Z parts are all
    /// nonzero, so a sign change on any of them shows in the checks.
    /// </summary>
    internal static readonly Quaternion Turned = Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(1, 2, 3)), 0.9f);
    /// <summary>
    /// A unique directory name under the system temp path. It is not created here; Export lists it
    /// only after the exporter has run.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "h12_export_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Deletes the directory and every file in it. The existence check covers a test that never
    /// exported.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A small actor (Actor > Hips > Spine) with a one-second clip: the hips move from (0,1,0) to
    /// (0,1,2) and the spine turns from identity to Turned (and the actor to actorTurn, if given). Built through EntitiesExporters' glTF importer.
    /// </summary>
    internal static World ActorWithClip(Quaternion? actorTurn = null)
    {
        var model = ModelRoot.CreateModel();
        var actor = model.UseScene("Default").CreateNode("Actor");
        var hips = actor.CreateNode("Hips");
        // The hips rest one unit above the actor and the spine half a unit above the hips. These
        // are the positions the BVH offset test reads back in centimetres.
        hips.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(0, 1, 0));
        var spine = hips.CreateNode("Spine");
        spine.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(0, 0.5f, 0));
        var animation = model.CreateAnimation("walk");
        animation.CreateTranslationChannel(hips, new Dictionary<float, Vector3> { [0f] = new(0, 1, 0), [1f] = new(0, 1, 2) }, true);
        animation.CreateRotationChannel(spine, new Dictionary<float, Quaternion> { [0f] = Quaternion.Identity, [1f] = Turned }, true);
        if (actorTurn is { } turn)
            animation.CreateRotationChannel(actor, new Dictionary<float, Quaternion> { [0f] = Quaternion.Identity, [1f] = turn }, true);

        var stream = new MemoryStream();
        model.WriteGLB(stream);
        // WriteGLB leaves the first stream positioned at its end. Its bytes are therefore copied
        // into a new stream that the importer reads from the start.
        return new GLTFImporter().ReadWorldSync(new MemoryStream(stream.ToArray()), new ImportOptions());
    }

    private string Export(World world, ExportFormats format, ExportSkeletonPreset preset = ExportSkeletonPreset.Default) => Export(world, format, _dir, preset);

    /// <summary>
    /// Exports only the first scene clip into dir under the file name "walk", without a reference
    /// pose and overwriting any existing file, then returns the path of the file written. Single
    /// throws, failing the caller, if the directory holds no file or more than one.
    /// </summary>
    internal static string Export(World world, ExportFormats format, string dir, ExportSkeletonPreset preset = ExportSkeletonPreset.Default)
    {
        var task = new ExportTask
        {
            Options = new ExportOptions { Format = format, SkeletonPreset = preset, ExportReferencePose = false, OverrideExistingFiles = true },
            ExportDirectory = dir,
            FileName = "walk",
            ClipGuidsToExport = new[] { world.animation.sceneAnimationClips[0].guid },
        };
        // The entities the clip animates, as the Studio picks them before it exports.
        task.SetExposedEntitiesToExport(world);
        // The actor root must be the only entity picked. A clip that pulled in other roots would
        // fail here, before any export.
        Assert.Equal(new[] { world.RootEntities[0].guid }, task.EntityGuidsToExport);

        // The exporter is found by comparing each ExporterType with the enum the options map to.
        // First throws if none matches.
        new ExportersEnumerable().First(e => e.ExporterType == task.Options.ToExporterEnum()).Export(world, task, null);
        return Directory.GetFiles(dir).Single();
    }

    /// <summary>
    /// The keys come from the spine's rotation channel. Comparing the absolute dot product with
    /// 0.9999 accepts both q and −q, which are the same rotation.
    /// </summary>
    [Fact]
    public void A_clip_exported_to_glb_holds_its_keys_mirrored()
    {
        var file = Export(ActorWithClip(), ExportFormats.GLTF);

        var model = ModelRoot.Load(file);
        var spine = model.LogicalNodes.Single(n => n.Name == "Spine");
        var keys = model.LogicalAnimations[0].FindRotationChannel(spine).GetRotationSampler().GetLinearKeys().ToList();

        Assert.Equal(".glb", Path.GetExtension(file));
        Assert.Equal(31, keys.Count); // 30 fps, both ends
        Assert.Equal(0f, keys[0].Key, 3);
        Assert.Equal(1f, keys[^1].Key, 3);
        // glTF is mirrored across YZ: rotation Y and Z change sign.
        var expected = new Quaternion(Turned.X, -Turned.Y, -Turned.Z, Turned.W);
        Assert.True(MathF.Abs(Quaternion.Dot(expected, keys[^1].Value)) > 0.9999f, $"{expected} vs {keys[^1].Value}");
    }

    /// <summary>
    /// Each case exports with the Mixamo preset: the actor characterized, not characterized, or
    /// characterized and also turned a quarter turn about Y by the clip. In all three cases the
    /// spine's last key must equal the mirrored Turned, so neither characterizing nor the actor's
    /// own turn may show up in the spine's keys.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void A_clip_exported_to_glb_with_a_rest_pose_preset_holds_its_keys(bool characterized, bool turnedByTheClip)
    {
        var world = ActorWithClip(turnedByTheClip ? Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2) : null);
        if (characterized)
            new EntitiesUserFunctions.Commands.CharacterizeCommand(world.RootEntities[0]).Do();

        var model = ModelRoot.Load(Export(world, ExportFormats.GLTF, ExportSkeletonPreset.Mixamo));

        // A humanoid's rest pose (a T-pose, the characterized pose) is identity, so the keys are the clip's own.
        var spine = model.LogicalNodes.Single(n => n.Name == "Spine");
        var last = model.LogicalAnimations[0].FindRotationChannel(spine).GetRotationSampler().GetLinearKeys().Last().Value;
        var expected = new Quaternion(Turned.X, -Turned.Y, -Turned.Z, Turned.W);
        Assert.True(MathF.Abs(Quaternion.Dot(expected, last)) > 0.9999f, $"{expected} vs {last}");
    }

    /// <summary>
    /// The file holds a header row and then 31 frame rows. The last row, at 1 s, must hold the hips
    /// at height 1 and Z 2. Columns are found by name, so their order does not matter.
    /// </summary>
    [Fact]
    public void A_clip_exported_to_csv_holds_one_row_per_frame_with_positions()
    {
        var file = Export(ActorWithClip(), ExportFormats.CSV);

        var lines = File.ReadAllLines(file);
        var header = lines[0].Split(',');
        // Parsing with the invariant culture makes the result independent of the machine's locale.
        var last = lines[^1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        Assert.Equal(1 + 31, lines.Length);
        Assert.Equal("Time", header[0]);
        Assert.Equal(1f, last[0], 3);
        Assert.Equal(2f, last[Array.IndexOf(header, "Hips_Position_Z")], 3);
        Assert.Equal(1f, last[Array.IndexOf(header, "Hips_Position_Y")], 3);
    }

    /// <summary>
    /// A range of 0 s to 0.5 s at 30 fps gives 0.5 × 30 + 1 = 16 frame rows, plus the header. The
    /// task is built here rather than through Export because Export takes no range, and it sets no
    /// skeleton preset.
    /// </summary>
    [Fact]
    public void A_clip_exported_with_a_range_holds_only_the_frames_of_that_range()
    {
        var world = ActorWithClip();
        var task = new ExportTask
        {
            Options = new ExportOptions { Format = ExportFormats.CSV, ExportReferencePose = false, OverrideExistingFiles = true },
            ExportDirectory = _dir,
            FileName = "walk",
            ClipGuidsToExport = new[] { world.animation.sceneAnimationClips[0].guid },
            Range = new Entities.Helper.TimeRangeLong(0.0, 0.5),
        };
        task.SetExposedEntitiesToExport(world);

        new ExportersEnumerable().First(e => e.ExporterType == task.Options.ToExporterEnum()).Export(world, task, null);

        Assert.Equal(1 + 16, File.ReadAllLines(Directory.GetFiles(_dir).Single()).Length);
    }

    /// <summary>
    /// The last line is the last frame. Splitting on '\n' with empty entries removed, then trimming
    /// each line, drops carriage returns and a trailing newline. Values 1 and 2 of that frame must
    /// be the root's Y and Z at the last key, 1 and 2 in metres.
    /// </summary>
    [Fact]
    public void A_clip_exported_to_bvh_holds_its_hierarchy_and_frames()
    {
        var file = Export(ActorWithClip(), ExportFormats.BVH);

        var text = File.ReadAllText(file);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
        var lastFrame = lines[^1].Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        Assert.Contains("ROOT Hips", text);
        Assert.Contains("JOINT Spine", text);
        Assert.Contains("Frames: 31", text);
        // Root position in centimetres, X mirrored; then three rotations per joint.
        Assert.Equal(6 + 3, lastFrame.Length);
        Assert.Equal(100f, lastFrame[1], 2);
        Assert.Equal(200f, lastFrame[2], 2);
    }

    /// <summary>
    /// The actor is turned a quarter turn about Y outside the clip. With the Mixamo preset, the
    /// first frame must still give hips and spine zero rotation, within 0.01. Skip(3) drops the
    /// root's three position values.
    /// </summary>
    [Fact]
    public void A_turned_actor_exported_to_bvh_with_a_rest_pose_preset_starts_with_zero_rotations()
    {
        var world = ActorWithClip();
        world.RootEntities[0].transform.SetLocalRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2));

        var lines = File.ReadAllLines(Export(world, ExportFormats.BVH, ExportSkeletonPreset.Mixamo));

        // The first frame is the rest pose: hips and spine have no rotation of their own.
        var first = lines[Array.FindIndex(lines, l => l.StartsWith("Frame Time")) + 1].Trim().Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture));
        Assert.All(first.Skip(3), angle => Assert.Equal(0f, angle, 2));
    }

    /// <summary>
    /// The actor is moved 5 along X, yet the first two OFFSET lines, hips then spine, must show
    /// neither that move nor any X offset. Absolute values are compared so the sign a mirrored
    /// value takes does not matter.
    /// </summary>
    [Fact]
    public void A_placed_actor_exported_to_bvh_with_a_rest_pose_preset_keeps_its_offsets()
    {
        var world = ActorWithClip();
        world.RootEntities[0].transform.SetLocalPosition(new Vector3(5, 0, 0));

        var lines = File.ReadAllLines(Export(world, ExportFormats.BVH, ExportSkeletonPreset.Mixamo));

        // Offsets are in centimetres from the actor, X mirrored: the hips 1 up, the spine 0.5 above them (X and Y).
        var offsets = lines.Where(l => l.Trim().StartsWith("OFFSET")).Take(2).Select(l => l.Trim().Split(' ').Skip(1).Take(2).Select(v => MathF.Abs(float.Parse(v, CultureInfo.InvariantCulture))));
        Assert.Equal(new[] { 0f, 100f, 0f, 50f }, offsets.SelectMany(o => o));
    }

    /// <summary>
    /// BVHExporter.IsValidFile is given the exported path and must accept it.
    /// </summary>
    [Fact]
    public void A_clip_exported_to_bvh_passes_the_exporters_own_file_check()
    {
        var file = Export(ActorWithClip(), ExportFormats.BVH);

        Assert.True(Entities.Exporters.FBX.BVHExporter.IsValidFile(file));
    }

    /// <summary>
    /// The world from LoadNewtonWorld loses its face: the head face entity is unparented, after the
    /// assert has proved it existed. The clip then keys only the hips' local position at 0 s and 1
    /// s, with a play range of 0 s to 1 s. The BVH export to the Mixamo skeleton must still write
    /// 31 frames.
    /// </summary>
    [Fact]
    public void A_character_without_a_face_retargeted_to_a_preset_skeleton_exports_its_frames()
    {
        var world = EntityFactory.LoadNewtonWorld();
        var actor = world.RootEntities[0];
        Assert.True(actor.TryFindEntityInHierarchy("Newton_HeadFace", out var face));
        face.SetParent(null);
        var hips = actor.GetComponent<NewtonComponent>().humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform;
        var clip = new CharacterClip { name = "walk" };
        world.AddClipPlayer(clip);
        clip.mainTarget.component = actor.GetComponent<AnimatableComponent>();
        var action = clip.AddTimeActionLayerWithTarget("", clip.mainTarget.component).timeAction;
        foreach (var seconds in new[] { 0.0, 1.0 })
            action.KeyProperty(new TimeLong(seconds), null, hips, "*MainTarget*", nameof(TransformComponent.localPosition));
        clip.SetPlayRange(new TimeRangeLong(0.0, 1.0));

        var text = File.ReadAllText(Export(world, ExportFormats.BVH, ExportSkeletonPreset.Mixamo));

        Assert.Contains("Frames: 31", text);
    }

    /// <summary>A triangle skinned to the hips, with a "smile" blend shape that moves its first vertex.</summary>
    internal static World ActorWithSkinnedBody()
    {
        var world = ActorWithClip();
        var hips = world.RootEntities[0].GetChild(0);
        var body = new Entity("Body");
        body.AddComponent<TransformComponent>();
        body.SetParent(hips, false);
        var mesh = body.AddComponent<MeshComponent>();
        mesh.vertices = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.normals = new[] { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ };
        // Each of the three vertices is weighted 1 to bone index 0, the hips, which has an
        // identity bind pose.
        mesh.boneWeights1 = Enumerable.Range(0, 3).Select(_ => new BoneWeight1 { indices = new[] { 0 }, weights = new[] { 1f } }).ToArray();
        mesh.bones = new[] { hips.transform };
        mesh.rootBone = hips.transform;
        mesh.bindPoses = new[] { Matrix4x4.Identity };
        var channel = new BlendshapeChannel("smile", 1, 0f);
        // The shape moves only vertex 0, by (0.5, 0.25, 0). The FBX and glb tests check that exact
        // delta after export.
        channel.AddShape(new BlendshapeShape("smile", 100, new[] { 0 }, null, new[] { new Vector3(0.5f, 0.25f, 0) }, null), false);
        var blendshape = new Blendshape("face", 1);
        blendshape.PlaceChannel(channel);
        mesh.blendshapes = new[] { blendshape };
        return world;
    }

    /// <summary>
    /// The vertices must come back as given, not mirrored as in glb. So must the single Hips bone,
    /// a weight of 1 on index 0 for each vertex, the channel name and the shape's single delta.
    /// </summary>
    [Fact]
    public void A_skinned_mesh_exported_to_fbx_reads_back_with_its_vertices_weights_and_blendshape()
    {
        var read = new FbxImporter().ReadWorldSync(Export(ActorWithSkinnedBody(), ExportFormats.FBX), new FbxImporterOptions());

        var mesh = read.RootEntities.Single().GetComponentInChildren<MeshComponent>();
        Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) }, mesh.vertices);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
        Assert.Equal("Hips", Assert.Single(mesh.bones).entity.name);
        Assert.All(mesh.boneWeights1, w => Assert.Equal((0, 1f), (Assert.Single(w.indices), Assert.Single(w.weights))));
        var shape = mesh.blendshapes.Single().GetChannel(0).Shapes.Single();
        Assert.Equal(("smile", new Vector3(0.5f, 0.25f, 0)), (mesh.blendshapes[0].GetChannel(0).name, shape.vertices.Single()));
    }

    /// <summary>
    /// After a UE4-preset FBX export, the hips of the exported world itself must still have an
    /// identity local rotation, within a dot product of 0.9999. The export must therefore leave no
    /// change on the hips of the world it reads.
    /// </summary>
    [Fact]
    public void An_export_to_fbx_for_the_ue4_mannequin_leaves_the_hips_as_they_were()
    {
        var world = ActorWithClip();
        new EntitiesUserFunctions.Commands.CharacterizeCommand(world.RootEntities[0]).Do();
        var hips = world.RootEntities[0].GetChild(0).transform;

        Export(world, ExportFormats.FBX, ExportSkeletonPreset.UE4);

        // The clip keys no hips rotation, so the hips keep the identity they had.
        Assert.True(MathF.Abs(Quaternion.Dot(Quaternion.Identity, hips.localRotation)) > 0.9999f, $"{hips.localRotation}");
    }

    /// <summary>
    /// With blendshapes set to null the export must still succeed, and a mesh read back with
    /// blendshapes null counts as empty.
    /// </summary>
    [Fact]
    public void A_skinned_mesh_without_blendshapes_exported_to_fbx_reads_back_with_its_vertices()
    {
        var world = ActorWithSkinnedBody();
        world.RootEntities[0].GetComponentInChildren<MeshComponent>().blendshapes = null;

        var read = new FbxImporter().ReadWorldSync(Export(world, ExportFormats.FBX), new FbxImporterOptions());

        var mesh = read.RootEntities.Single().GetComponentInChildren<MeshComponent>();
        Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) }, mesh.vertices);
        Assert.Empty(mesh.blendshapes ?? Array.Empty<Blendshape>());
    }

    /// <summary>
    /// The blend shape must survive export on a mesh that has no normals.
    /// </summary>
    [Fact]
    public void A_skinned_mesh_with_a_blendshape_but_no_normals_exported_to_fbx_reads_back_with_its_blendshape()
    {
        var world = ActorWithSkinnedBody();
        world.RootEntities[0].GetComponentInChildren<MeshComponent>().normals = null;

        var read = new FbxImporter().ReadWorldSync(Export(world, ExportFormats.FBX), new FbxImporterOptions());

        var mesh = read.RootEntities.Single().GetComponentInChildren<MeshComponent>();
        Assert.Equal(new Vector3(0.5f, 0.25f, 0), mesh.blendshapes.Single().GetChannel(0).Shapes.Single().vertices.Single());
    }

    /// <summary>
    /// The mesh names a bone but no root bone, and its vertices must still come back unchanged.
    /// </summary>
    [Fact]
    public void A_skinned_mesh_without_a_root_bone_exported_to_fbx_reads_back_with_its_vertices()
    {
        var world = ActorWithSkinnedBody();
        // As the glTF importer leaves a skinned mesh.
        world.RootEntities[0].GetComponentInChildren<MeshComponent>().rootBone = null;

        var read = new FbxImporter().ReadWorldSync(Export(world, ExportFormats.FBX), new FbxImporterOptions());

        var mesh = read.RootEntities.Single().GetComponentInChildren<MeshComponent>();
        Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) }, mesh.vertices);
    }

    /// <summary>
    /// glTF mirrors X, so vertex (1,0,0) is found at (−1,0,0), and its delta (0.5, 0.25, 0) must
    /// come out as (−0.5, 0.25, 0). The vertex is found by position rather than by index.
    /// </summary>
    [Fact]
    public void A_blendshape_exported_to_glb_keeps_its_deltas_on_the_mirrored_vertices()
    {
        var model = ModelRoot.Load(Export(ActorWithSkinnedBody(), ExportFormats.GLTF));

        var primitive = model.LogicalMeshes.Single().Primitives.Single();
        var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array();
        var deltas = primitive.GetMorphTargetAccessors(0)["POSITION"].AsVector3Array();
        var moved = Enumerable.Range(0, positions.Count).Single(i => positions[i] == new Vector3(-1, 0, 0));
        Assert.Equal(new Vector3(-0.5f, 0.25f, 0), deltas[moved]);
    }

    /// <summary>
    /// Two primitives, "skin" and "cloth", each hold one triangle, the second shifted 2 along X,
    /// with every vertex bound to joint 0 with weight 1. The morph target moves each triangle's top
    /// corner, (x,1,0), by 0.5 in Y. The import must join both primitives into one mesh: six
    /// triangle corners in primitive order, six weights, and a shape whose vertices are corners 2
    /// and 5.
    /// </summary>
    [Fact]
    public void A_skinned_mesh_with_a_primitive_per_material_imports_the_geometry_of_every_primitive()
    {
        var builder = new MeshBuilder<VertexPosition, VertexEmpty, VertexJoints4>("Body");
        foreach (var (material, x) in new[] { ("skin", 0f), ("cloth", 2f) })
        {
            VertexBuilder<VertexPosition, VertexEmpty, VertexJoints4> Vertex(float vx, float vy) => new(new VertexPosition(vx, vy, 0), default, new VertexJoints4((0, 1f)));
            builder.UsePrimitive(new MaterialBuilder(material)).AddTriangle(Vertex(x, 0), Vertex(x + 1, 0), Vertex(x, 1));
            builder.UseMorphTarget(0).SetVertexDelta(new Vector3(x, 1, 0), new Vector3(0, 0.5f, 0));
        }
        var model = ModelRoot.CreateModel();
        var actor = model.UseScene("Default").CreateNode("Actor");
        var body = actor.CreateNode("Body");
        body.Mesh = model.CreateMesh(builder);
        body.Skin = model.CreateSkin();
        body.Skin.BindJoints(actor.CreateNode("Hips"));
        var stream = new MemoryStream();
        model.WriteGLB(stream);

        var mesh = new GLTFImporter().ReadWorldSync(new MemoryStream(stream.ToArray()), new ImportOptions()).RootEntities[0].GetComponentInChildren<MeshComponent>();

        var corners = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(2, 1, 0) };
        Assert.Equal(corners, mesh.triangles.Select(i => mesh.vertices[i]));
        Assert.Equal(6, mesh.boneWeights1.Length);
        var shape = mesh.blendshapes.Single().GetChannel(0).Shapes[0];
        Assert.Equal(new[] { corners[2], corners[5] }, shape.vertexIndices.Select(i => mesh.vertices[i]));
    }

    /// <summary>
    /// The UE5 preset must give the MannyUE5 target with its A-pose, and the Mixamo preset the
    /// three-spine Stickton target with a T-pose. Setting only SkeletonPreset must set both.
    /// </summary>
    [Theory]
    [InlineData(ExportSkeletonPreset.UE5, ExportSkeletonTarget.MannyUE5, ExportSkeletonPose.APoseUE5)]
    [InlineData(ExportSkeletonPreset.Mixamo, ExportSkeletonTarget.Stickton3Spines, ExportSkeletonPose.TPose)]
    public void A_skeleton_preset_sets_its_target_and_poses(ExportSkeletonPreset preset, ExportSkeletonTarget target, ExportSkeletonPose pose)
    {
        var options = new ExportOptions { SkeletonPreset = preset };

        Assert.Equal(target, options.SkeletonTarget);
        Assert.Equal(pose, options.RestPose);
    }

    /// <summary>
    /// Biped is accepted while the format is BVH. Changing the format to FBX resets the preset to
    /// Default, and setting Biped afterwards throws an InvalidOperationException.
    /// </summary>
    [Fact]
    public void A_format_change_drops_a_preset_the_format_does_not_offer_and_a_preset_set_against_the_format_throws()
    {
        var options = new ExportOptions { Format = ExportFormats.BVH, SkeletonPreset = ExportSkeletonPreset.Biped };

        options.Format = ExportFormats.FBX;

        Assert.Equal(ExportSkeletonPreset.Default, options.SkeletonPreset);
        Assert.Throws<InvalidOperationException>(() => options.SkeletonPreset = ExportSkeletonPreset.Biped);
    }
}
