/*
 * Stores one float per cell of a 3D grid that is centred on the origin and spans Size in each
 * axis. The Size setter derives the half-extents, the cell size and the centre of the first cell
 * from the per-axis cell counts. World positions are rounded to the nearest cell and then
 * flattened to an index into one array, with x varying fastest. Index-based reads and writes check
 * bounds and either ignore the call or return NaN. Only the counts, size and values carry
 * serialization keys; the derived vectors are rebuilt whenever Size is assigned.
 */
using System;
using System.Numerics;
using MessagePack;
using EntityMathematics;


namespace Entities.Volumes
{
    [MessagePackObject]
    public class Volume
    {
        [Key("_x")]
        private readonly int _x;
        
        [Key("_y")]
        private readonly int _y;
        
        [Key("_z")]
        private readonly int _z;
        
        [Key("size")]
        public Vector3 Size
        {
            get => _size;
            // Every value that depends on size is recomputed here. For size 10 and 5 cells on X,
            // the cell size is 2, the extent is 5 and the first cell centre is -4.
            private set
            {
                _size = value;
                _extends = _size / 2f;
                
                // The cell size divides by the cell counts, so the constructor must assign the
                // counts before Size.
                _cellSize = new Vector3(_size.X / _x,
                                        _size.Y / _y,
                                        _size.Z / _z);

                _cellZero = -_extends + _cellSize * 0.5f;
            }
        }

        [Key("values")]
        private readonly float[] _values;
        
        [IgnoreMember]
        private Vector3 _size;
        
        [IgnoreMember]
        private Vector3 _cellSize;
        
        [IgnoreMember]
        private Vector3 _extends;


        [IgnoreMember]
        private Vector3 _cellZero;

        /// <summary>
        /// The array holds x*y*z values, all starting at zero.
        /// </summary>
        public Volume(Vector3 size, int x, int y, int z)
        {
            _x = x;
            _y = y;
            _z = z;
            
            _values = new float[_x * _y * _z];
            
            Size = size;
        }
        
        /// <summary>
        /// Builds a cube with density cells along each axis.
        /// </summary>
        public Volume(float size, int density) : this(new Vector3(size), density, density, density)
        {
        
        }

        /// <summary>
        /// The volume is centred on the origin, so the test is against half the size per axis, and
        /// points exactly on a face count as inside.
        /// </summary>
        public bool Contains(Vector3 position)
        {
            if (Math.Abs(position.X) > _extends.X)
            {
                return false;
            }

            if (Math.Abs(position.Y) > _extends.Y)
            {
                return false;
            }

            if (Math.Abs(position.Z) > _extends.Z)
            {
                return false;
            }

            return true;
        }

        public int GetLength()
        {
            return _values.Length;
        }

        public int GetLength(int dim)
        {
            switch (dim)
            {
                case 0:
                    return _x;
                case 1:
                    return _y;
                case 2:
                    return _z;
                default:
                    // Any dimension other than 0, 1 or 2 reports a length of zero.
                    return 0;
            }
        }

        public int GetNearestIndex(Vector3 position)
        {
            return CalculateIndex(GetGridPosition(position));
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _values.Length)
            {
                // An index that is out of range yields the origin, which cannot be told apart from
                // a real cell centre located there.
                return Vector3.Zero;
            }
            
            return GetPosition(CalculateGridPosition(index));
        }

        public Vector3 GetCellSize()
        {
            return _cellSize;
        }
        
        public void ClearAllValues()
        {
            for (int i = 0; i < _values.Length; ++i)
            {
                _values[i] = 0;
            }
        }

        public void SetValue(int index, float value)
        {
            if (index < 0 || index >= _values.Length)
            {
                return;
            }

            _values[index] = value;
        }
        
        public void AddValue(int index, float value)
        {
            if (index < 0 || index >= _values.Length)
            {
                return;
            }

            _values[index] += value;
        }

        public void SetValue(int x, int y, int z, float value)
        {
            SetValue(CalculateIndex(x, y, z), value);
        }

        public void SetValue(Vector3 position, float value)
        {
            SetValue(GetNearestIndex(position), value);
        }

        public float GetValue(int index)
        {
            if (index < 0 || index >= _values.Length)
            {
                // NaN marks an index that is out of range, since every stored value is a finite
                // number that the caller set.
                return float.NaN;
            }
            
            return _values[index];
        }

        public float GetValue(int x, int y, int z)
        {
            int index = CalculateIndex(x, y, z);

            if (index < 0 || index >= _values.Length)
            {
                return float.NaN;
            }
            
            return _values[index];
        }

        /// <summary>
        /// This shifts the position so the grid starts at zero, converts it to cell units and
        /// subtracts half a cell so the result rounds to the nearest centre. With cell size 2 and
        /// extent 5, position 4.9 gives 9.9/2-0.5=4.45, which rounds to cell 4. The result is not
        /// clamped to the grid.
        /// </summary>
        private VolumeGridPosition GetGridPosition(Vector3 position)
        {
            return new VolumeGridPosition(
                Mathf.RoundToInt((_extends.X + position.X) / _cellSize.X - 0.5f),
                Mathf.RoundToInt((_extends.Y + position.Y) / _cellSize.Y - 0.5f),
                Mathf.RoundToInt((_extends.Z + position.Z) / _cellSize.Z - 0.5f)
            );
        }

        private int CalculateIndex(int x, int y, int z)
        {
            return x + _x * (y + _y * z);
        }
        
        private int CalculateIndex(VolumeGridPosition gridPos)
        {
            return CalculateIndex(gridPos.X, gridPos.Y, gridPos.Z);
        }
        
        /// <summary>
        /// This is the inverse of CalculateIndex. With _x=4 and _y=3, index 17 gives x=1, then 4
        /// leaves y=1 and z=1, and 1+4*(1+3*1)=17.
        /// </summary>
        private VolumeGridPosition CalculateGridPosition(int index)
        {
            int x = index  % _x;
            index /= _x;
            int y = index % _y;
            int z = index / _y % _z;

            return new VolumeGridPosition(x, y, z);
        }
        
        /// <summary>
        /// Cell n has its centre n cell sizes past the centre of cell zero.
        /// </summary>
        private Vector3 GetPosition(int x, int y, int z)
        {
            return new Vector3(x * _cellSize.X + _cellZero.X,
                               y * _cellSize.Y + _cellZero.Y,
                               z * _cellSize.Z + _cellZero.Z);    
        }

        private Vector3 GetPosition(VolumeGridPosition gridPos)
        {
            return GetPosition(gridPos.X, gridPos.Y, gridPos.Z);
        }
    }
    
    /// <summary>
    /// This is a cell coordinate whose components may fall outside the grid when it comes from a
    /// position outside the volume.
    /// </summary>
    public readonly struct VolumeGridPosition
    {
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        
        public VolumeGridPosition(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
