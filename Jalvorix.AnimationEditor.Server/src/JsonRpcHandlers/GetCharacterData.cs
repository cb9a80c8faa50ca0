/*
 * Returns an actor's node hierarchy and a path to a GLB file holding only that actor's model.
 * Handle resolves the actor id through the item indexer and mirrors its node tree into DTOs with
 * ConvertNode. It then filters a copy of the world view down to that one model, with no clips and
 * no face mesh, and writes it with the GLTF writer to a new temporary file whose path goes into
 * the DTO.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.MotionEngine.Helpers;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using System;
using System.IO;
using Jalvorix.AnimationEditor.Server.Extensions;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetCharacterData
{
    public class Parameters
    {
        public string ActorId { get; set; }
    }

    public static CharacterDataDto Handle(ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ActorId, $"{nameof(parameters)}.{nameof(Parameters.ActorId)}");

        if (!itemIndexer.TryGetIndexedNode(parameters.ActorId, out var nodeIndex))
        {
            throw new ArgumentException($"Cannot find actor for id '{parameters.ActorId}'");
        }

        // The hierarchy is copied before any mesh work, starting at the container's root node.
        var dto = new CharacterDataDto(parameters.ActorId)
        {
            Root = ConvertNode(nodeIndex.IndexedContainer.Root),
        };

        var worldView = motionEngineWorld.CopyWorldView();
        // Rejecting every clip leaves only the model's geometry in the scene, and the second
        // filter keeps only this actor's model.
        worldView.AttachItemFilter((AnimationClip clip) => false);
        worldView.AttachItemFilter((AnimationModel model) => model == nodeIndex.IndexedContainer);
        worldView.FilterNewtonFaceMesh();

        // No time range is passed, since no clip remains in the view.
        var sceneData = GLTFNodeConverter.ConvertScene(worldView, null);

        // GetTempFileName creates a new, empty, uniquely named file, and the GLB bytes overwrite
        // it. The file is not deleted here.
        var meshFilePath = Path.GetTempFileName();
        using var file = new StreamWriter(meshFilePath);
        GLTFWriter.WriteModelToByteStream(sceneData, file.BaseStream);
        dto.MeshFilePath = meshFilePath;

        return dto;
    }

    /// <summary>
    /// Copies only node names, recursing depth-first so each DTO holds its children in the same
    /// order as the source node.
    /// </summary>
    private static NodeDataDto ConvertNode(Node node)
    {
        var result = new NodeDataDto()
        {
            Name = node.Name,
            
        };

        foreach (var child in node.Children)
        {
            result.Children.Add(ConvertNode(child));
        }

        return result;
    }

}
