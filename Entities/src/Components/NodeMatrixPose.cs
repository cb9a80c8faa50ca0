/*
 * Holds a named pose as two parallel sequences, entity references and 4x4 matrices, where index i
 * of each describes the same node. Slots are either created empty by count and filled with
 * SetNode, or appended with Add, which grows both sequences together. The copy constructor
 * duplicates the references and matrices, so the copy can be re-bound without touching its source.
 * Callers read nodes either by the resolved entity's guid or by the stored raw id, and Deserialize
 * passes the world to every reference.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Entities.Components.Reference;
using EntityMathematics.Extensions;
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject(true)]
    public class NodeMatrixPose
    {
        /// <summary>
        /// One matrix per node. Every constructor, SetNode and Add keep it the same length as
        /// _nodes.
        /// </summary>
        [Obfuscation]
        private Matrix4x4[] _transforms;
        public string Name { get; set; }
        public bool IsBindPose { get; set; } = true;

        [Obfuscation]
        private readonly List<EntityReference> _nodes = new List<EntityReference>();

        [SerializationConstructor]
        private NodeMatrixPose(){}

        /// <summary>
        /// Each slot starts as a null reference and a zero matrix, since default(Matrix4x4) is not
        /// identity.
        /// </summary>
        public NodeMatrixPose(string name, int count)
        {
            Name = name;
            _nodes.AddRange(new EntityReference[count]);
            _transforms = new Matrix4x4[count];
        }

        public NodeMatrixPose(NodeMatrixPose source)
        {
            Name = source.Name;
            _nodes.Clear();
            _nodes.AddRange(new EntityReference[source._nodes.Count]);
            for (int i = 0; i < source._nodes.Count; i++)
            {
                _nodes[i] = new EntityReference
                {
                    entity = source._nodes[i].entity, 
                    entityId = source._nodes[i].entityId
                };
            }
            _transforms = new Matrix4x4[source._transforms.Length];
            Array.Copy(source._transforms, _transforms, _transforms.Length);
        }
        public int GetCount() => _nodes.Count;
        /// <summary>
        /// Replaces the whole reference, so only the entity is set on the new slot. The index must
        /// already exist.
        /// </summary>
        public void SetNode(int index,Entity node,Matrix4x4 transform)
        {
            _nodes[index] = new EntityReference
            {
                entity = node
            };
            _transforms[index] = transform;
        }
        /// <summary>
        /// Returns -1 when no slot's entity has that guid.
        /// </summary>
        public int Find(Guid nodeId) => _nodes.FindIndex(e => e.entity?.guid == nodeId);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Guid GetNodeGuid(int index) => _nodes[index]?.entity?.guid ??  Guid.Empty;

        /// <summary>
        /// Reads the stored id instead of the live entity, so it works before references are
        /// resolved. A null slot gives Guid.Empty.
        /// </summary>
        public Guid GetNodeGuidRaw(int index) => _nodes[index]?.entityId ?? Guid.Empty;
        
        public Entity GetNode(int index) => _nodes[index].entity;
        public void GetMatrix(int index,out Matrix4x4 transform) => transform = _transforms[index];
        
        public Matrix4x4 GetMatrix(int index) => _transforms[index];

        public void GetMatrixFlatten(int index,Span<double> matrix) => _transforms[index].Flatten(matrix);

        public void Deserialize(Persistence.IWorld.IWorldOfEntities world)
        {
            foreach (EntityReference entity in _nodes)
            {
                entity.Deserialize(world);
            }
        }

        /// <summary>
        /// Compares entities by reference and skips null slots.
        /// </summary>
        public bool Contains(Entity entity)
        {
            if (entity == null) return false;
            return _nodes.Exists(x => x != null && x.entity == entity);
        }

    
        /// <summary>
        /// Rejects null, then appends. The matrix array is reallocated one element larger on each
        /// call, so n adds copy on the order of n² matrices in total.
        /// </summary>
        public void Add(Entity entity,Matrix4x4 matrix)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            var entityRef = new EntityReference()
            {
                entity = entity
            };
            _nodes.Add(entityRef);
            var newTransforms = new Matrix4x4[_transforms.Length + 1];
            Array.Copy(_transforms,newTransforms,_transforms.Length);
            
            newTransforms[^1] = matrix;
            _transforms = newTransforms;
        }
    }
}
