using System;
using EntityTypes;
using System.Numerics;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// Holds a single position and rotation with no parent, so local and world values are the same
    /// state and setting either overwrites both.
    /// </summary>
    class TransformHandle : ITransform
    {
        public TransformHandle(string name, bool root = false)
        {
            _name = name;
            _position = Vector3.Zero;
            _rotation = Quaternion.Identity;
            _root = root;
        }

        public Vector3 localPosition => _position;
        public Quaternion localRotation => _rotation;

        public Vector3 localScale => throw new NotImplementedException();
        public float uniformScale => throw new NotImplementedException();
        public ITransform parent => null;
        public int childCount => throw new NotImplementedException();

        /// <summary>
        /// Always null because this handle has no children.
        /// </summary>
        public ITransform GetChild(int index)
        {
            return null;
        }

        public Vector3 GetWorldPosition()
        {
            return _position;
        }

        public Quaternion GetWorldRotation()
        {
            return _rotation;
        }

        /// <summary>
        /// Only a root handle maps points, and it returns them unchanged since it has no parent;
        /// non-root handles throw.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (!_root)
            {
                throw new NotImplementedException();
            }
            return point;
        }

        /// <summary>
        /// Same rule as InverseTransformPoint: identity for a root, throws otherwise.
        /// </summary>
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (!_root)
            {
                throw new NotImplementedException();
            }
            return vector;
        }

        public void SetLocalPosition(Vector3 localPosition)
        {
            _position = localPosition;
        }

        public void SetLocalRotation(Quaternion localRotation)
        {
            _rotation = localRotation;
        }

        public void SetWorldPosition(Vector3 position)
        {
            _position = position;
        }

        public void SetWorldRotation(Quaternion quaternion)
        {
            _rotation = quaternion;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            throw new NotImplementedException();
        }

        int _boneIndex;
        string _name;
        Vector3 _position;
        Quaternion _rotation;
        bool _root;
    }
}
