/*
 * Holds a lattice of _x by _y by _z control points spread evenly over a box centred on the origin,
 * and uses it to warp positions. Each point starts at its rest position, and callers can move
 * points through SetValue or AddValue. Deform trilinearly interpolates the eight points of the
 * cell around a position. Lookups outside the lattice go through GetVirtualValue, which
 * extrapolates linearly from the nearest edge points. DeformExtended averages eight Deform
 * samples, InverseDeform searches for the input that DeformExtended maps onto a target, and the
 * two Draw methods render the lattice as gizmo lines.
 */
using Entities.Persistence;
using EntityMathematics;
using EntityMathematics.Extensions;
using System;

namespace EntityTypes.Deformation
{
    public struct FreeFormDeformationBox
    {
        private System.Numerics.Vector3 dimensions;
        public System.Numerics.Vector3 Dimensions { get => dimensions; private set => dimensions = value; }

        /// <summary>
        /// Flat array of control points in the order given by calculateIndex, with x varying
        /// fastest.
        /// </summary>
        private System.Numerics.Vector3[] _values;
        private System.Numerics.Vector3[] values { get => _values; set => _values = value; }

        /// <summary>
        /// A default instance has zero counts and no point array, which this reports as false.
        /// </summary>
        public bool IsInitialized => _x > 0 && _y > 0 && _z > 0;

        private int _x, _y, _z;
        /// <summary>
        /// Spacing between neighbouring control points on each axis.
        /// </summary>
        private System.Numerics.Vector3 _grid_size;
        /// <summary>
        /// Half of Dimensions. Lattice coordinate 0 sits at -_extends, so the box is centred on the
        /// origin.
        /// </summary>
        private System.Numerics.Vector3 _extends;

        public FreeFormDeformationBox(System.Numerics.Vector3 size, int x, int y, int z)
        {
            dimensions = default;
            _values = null;
            Dimensions = size;
            _extends = size / 2;
            _x = x; _y = y; _z = z;
            // n points per axis span n-1 cells, so size (2,4,6) with 3 points per axis gives
            // spacing (1,2,3).
            _grid_size = new System.Numerics.Vector3(Dimensions.X / (_x - 1), Dimensions.Y / (_y - 1), Dimensions.Z / (_z - 1));
            values = new System.Numerics.Vector3[_x * _y * _z];
            // Puts every control point at its rest position, where Deform returns positions
            // unchanged.
            fill();
        }

        /// <summary>
        /// x varies fastest, then y, then z. With _x=4 and _y=3, (1,2,1) maps to 1 + 4*(2 + 3*1) =
        /// 21.
        /// </summary>
        private int calculateIndex(int x, int y, int z) => x + (_x * (y + (_y * z)));

        private void SetValue(int index, System.Numerics.Vector3 value)
        {
            // Indices outside the array are ignored without error.
            if(index >= 0 && index < values.Length)
                values[index] = value;
        }

        public void SetValue(int x, int y, int z, System.Numerics.Vector3 value) => SetValue(calculateIndex(x, y, z), value);

        public System.Numerics.Vector3 GetValue(int x, int y, int z)
        {
            int index = calculateIndex(x, y, z);
            // An index at or past the end yields zero instead of throwing.
            if(index < values.Length)
                return values[index];
            return System.Numerics.Vector3.Zero;
        }

        /// <summary>
        /// Returns the stored point inside the lattice and a linearly extrapolated one outside it,
        /// so cells beyond the edge continue the slope of the outermost cell.
        /// </summary>
        public System.Numerics.Vector3 GetVirtualValue(int x, int y, int z)
        {
            int px = Mathf.Clamp(x, 0, _x - 1), py = Mathf.Clamp(y, 0, _y - 1), pz = Mathf.Clamp(z, 0, _z - 1); //_clamped_coordinates
            int dfx = x - px, dfy = y - py, dfz = z - pz; //_clamp_differences
            System.Numerics.Vector3 pv = GetValue(px, py, pz); //_clamped_value

            if(dfx == 0 && dfy == 0 && dfz == 0) return pv; //value is within bounds

            // On each clamped axis, picks the neighbour one step back inward from the clamped edge
            // point.
            int cx = (dfx == 0) ? px : (dfx > 0) ? px - 1 : px + 1; //_difference_coordinate_x
            int cy = (dfy == 0) ? py : (dfy > 0) ? py - 1 : py + 1; //_difference_coordinate_y
            int cz = (dfz == 0) ? pz : (dfz > 0) ? pz - 1 : pz + 1; //_difference_coordinate_z
            System.Numerics.Vector3 cv = GetValue(cx, cy, cz); //_difference_value
            System.Numerics.Vector3 cd = pv - cv; //_value_difference

            // Each component is extended by its own axis overshoot. With _x=3 and x=4, px=2, dfx=2
            // and cx=1, so X becomes v2.X + 2*(v2.X - v1.X). Components whose axes were in range
            // keep the edge value.
            return new System.Numerics.Vector3(pv.X + (cd.X * Mathf.Abs((float)dfx)), pv.Y + (cd.Y * Mathf.Abs((float)dfy)), pv.Z + (cd.Z * Mathf.Abs((float)dfz)));
        }

        /// <summary>
        /// Shifts a control point by an offset, and ignores indices outside the array as the
        /// private SetValue does.
        /// </summary>
        public void AddValue(int index, System.Numerics.Vector3 value)
        {
            if(index >= 0 && index < values.Length)
                values[index] += value;
        }

        /// <summary>
        /// Resets each control point to its rest position, discarding any edits.
        /// </summary>
        public void fill()
        {
            for(int z = 0; z < _z; z++)
                for(int y = 0; y < _y; y++)
                    for(int x = 0; x < _x; x++)
                        values[calculateIndex(x, y, z)] = GetPosition(x, y, z);
        }

        public System.Numerics.Vector3 GetPosition(int x, int y, int z)
        {
            // Coordinate 0 lands on -_extends and coordinate n-1 on +_extends. With size 2 and 3
            // points, X takes -1, 0 and 1.
            return new System.Numerics.Vector3(x * _grid_size.X - _extends.X, y * _grid_size.Y - _extends.Y, z * _grid_size.Z - _extends.Z);
        }

        /// <summary>
        /// Corner order uses bit 0 for x+1, bit 1 for y+1 and bit 2 for z+1, which is the layout
        /// LerpCube expects.
        /// </summary>
        private System.Numerics.Vector3[] GetEightPoints(int x, int y, int z)
        {
            return new System.Numerics.Vector3[]
            {
                GetVirtualValue(x,     y,     z),
                GetVirtualValue(x + 1, y,     z),
                GetVirtualValue(x    , y + 1, z),
                GetVirtualValue(x + 1, y + 1, z),
                GetVirtualValue(x,     y,     z + 1),
                GetVirtualValue(x + 1, y,     z + 1),
                GetVirtualValue(x,     y + 1, z + 1),
                GetVirtualValue(x + 1, y + 1, z + 1)
            };
        }

        public System.Numerics.Vector3 Deform(System.Numerics.Vector3 position)
        {
            // Converts to lattice units. With size 2 and 3 points per axis, X=0.25 gives fx=1.25,
            // so the cell is x=1 and the fraction is dx=0.25.
            float fx = (position.X + _extends.X) / _grid_size.X;
            float fy = (position.Y + _extends.Y) / _grid_size.Y;
            float fz = (position.Z + _extends.Z) / _grid_size.Z;
            int x = (int)Math.Floor(fx); 
            int y = (int)Math.Floor(fy);
            int z = (int)Math.Floor(fz);
            float dx = (fx % 1); 
            float dy = (fy % 1);
            float dz = (fz % 1); 
            // C# % keeps the sign of the dividend, so fx=-0.5 gives -0.5. Adding 1 turns it into
            // 0.5, the fraction inside cell -1 chosen by Floor.
            if(dx < 0) dx = 1 + dx;
            if(dy < 0) dy = 1 + dy;
            if(dz < 0) dz = 1 + dz;
            // Cells beyond the lattice work here because GetEightPoints reads extrapolated values.
            return LerpCube(GetEightPoints(x, y, z), dx, dy, dz);
        }

        /// <summary>
        /// Samples Deform at the eight corners of a one-cell-wide cube centred on the position.
        /// LerpCube at 0.5 on every axis is the plain average of these samples, which smooths the
        /// kinks at cell borders.
        /// </summary>
        public System.Numerics.Vector3 DeformExtended(System.Numerics.Vector3 position)
        {
            float ex = _grid_size.X / 2.0f;
            float ey = _grid_size.Y / 2.0f;
            float ez = _grid_size.Z / 2.0f;
            float m_x = position.X + ex;
            float m_y = position.Y + ey;
            float m_z = position.Z + ez;
            float n_x = position.X - ex;
            float n_y = position.Y - ey;
            float n_z = position.Z - ez;
            return LerpCube(new System.Numerics.Vector3[]
                { 
                    Deform(new System.Numerics.Vector3(n_x, n_y, n_z)),
                    Deform(new System.Numerics.Vector3(m_x, n_y, n_z)),
                    Deform(new System.Numerics.Vector3(n_x, m_y, n_z)),
                    Deform(new System.Numerics.Vector3(m_x, m_y, n_z)),
                    Deform(new System.Numerics.Vector3(n_x, n_y, m_z)),
                    Deform(new System.Numerics.Vector3(m_x, n_y, m_z)),
                    Deform(new System.Numerics.Vector3(n_x, m_y, m_z)),
                    Deform(new System.Numerics.Vector3(m_x, m_y, m_z))
                }, 0.5f, 0.5f, 0.5f);            
        }

        public System.Numerics.Vector3 InverseDeform(System.Numerics.Vector3 position)
        {
            //We have to do a binary search, to find the right value
            
            //Check, in which half the desired position is and set start accordingly
            bool dn_x = position.X < 0, dn_y = position.Y < 0, dn_z = position.Z < 0;

            // Grid steps are signed toward the target's side of the origin on each axis, so the
            // search walks outward in that direction.
            System.Numerics.Vector3 grid   = _grid_size;
            grid.X = (dn_x) ? -grid.X : grid.X;
            grid.Y = (dn_y) ? -grid.Y : grid.Y;
            grid.Z = (dn_z) ? -grid.Z : grid.Z;
            // The first bracket runs from start to extend: one cell wide and centred on the
            // origin.
            System.Numerics.Vector3 extend = grid / 2;
            System.Numerics.Vector3 start  = -extend;

            bool found = true;
            // Each pass steps an axis one cell outward while the deformed bracket end still falls
            // short of the target on that axis. Axes that have reached it stop moving, and the
            // loop ends when no axis moves. On an unedited lattice with spacing 1, target X=1.3
            // moves the bracket from [-0.5,0.5] to [0.5,1.5] and stops.
            while(found)
            {
                System.Numerics.Vector3 def = Deform(extend);
                found = false;
                if((dn_x && def.X > position.X) || (!dn_x && def.X < position.X))
                {
                    start .X += grid.X;
                    extend.X += grid.X;
                    found     = true;
                }
                if((dn_y && def.Y > position.Y) || (!dn_y && def.Y < position.Y)) 
                {
                    start .Y += grid.Y;
                    extend.Y += grid.Y;
                    found     = true;
                }
                if((dn_z && def.Z > position.Z) || (!dn_z && def.Z < position.Z))
                {
                    start .Z += grid.Z;
                    extend.Z += grid.Z;
                    found     = true;
                }
            }

            // Starts from the middle of the one-cell bracket found above.
            System.Numerics.Vector3 pos = (start + extend) / 2;

            // On a negative axis the walk leaves start above extend. Swapping makes start the
            // lower bound for the halving steps.
            if(start.X > extend.X) { float tmp_s = extend.X, tmp_e = start.X; extend.X = tmp_s; start.X = tmp_e; }
            if(start.Y > extend.Y) { float tmp_s = extend.Y, tmp_e = start.Y; extend.Y = tmp_s; start.Y = tmp_e; }
            if(start.Z > extend.Z) { float tmp_s = extend.Z, tmp_e = start.Z; extend.Z = tmp_s; start.Z = tmp_e; }
            // Eight halvings shrink each bracket to 1/256 of a cell. Continuing the example, pos
            // goes 1.0, 1.25, 1.375 and so on toward 1.3.
            for(int i = 0; i < 8; i++)
            {
                // The bracket is tested with DeformExtended, so it narrows toward an input whose
                // smoothed deformation matches the target.
                System.Numerics.Vector3 def = DeformExtended(pos);

                //x
                if(position.X < def.X) extend.X = pos.X;
                else if(position.X > def.X) start.X = pos.X;

                //y
                if(position.Y < def.Y) extend.Y = pos.Y;
                else if(position.Y > def.Y) start.Y = pos.Y;

                //z
                if(position.Z < def.Z) extend.Z = pos.Z;
                else if(position.Z > def.Z) start.Z = pos.Z;

                pos = (start + extend) / 2;
            }

            return pos;
        }

        /// <summary>
        /// Performs trilinear interpolation: it blends along z between corners i and i+4, then
        /// along y between those results, then along x. The weights are fractions from 0 to 1
        /// within the cell.
        /// </summary>
        private static System.Numerics.Vector3 LerpCube(System.Numerics.Vector3[] v, float x, float y, float z)
        {
            System.Numerics.Vector3 c00 = System.Numerics.Vector3.Lerp(v[0], v[4], z);
            System.Numerics.Vector3 c01 = System.Numerics.Vector3.Lerp(v[1], v[5], z);
            System.Numerics.Vector3 c10 = System.Numerics.Vector3.Lerp(v[2], v[6], z);
            System.Numerics.Vector3 c11 = System.Numerics.Vector3.Lerp(v[3], v[7], z);
            System.Numerics.Vector3 c0  = System.Numerics.Vector3.Lerp(c00,  c10,  y);
            System.Numerics.Vector3 c1  = System.Numerics.Vector3.Lerp(c01,  c11,  y);
            return System.Numerics.Vector3.Lerp(c0, c1, x);
        }

        /// <summary>
        /// Draws the twelve edges of every cell through the points' current positions after
        /// transforming them by matrix. Each cell is labelled at its lowest corner with that
        /// corner's array index. Edges shared by neighbouring cells are drawn once per cell, and
        /// the loops start at 1 so x-1, y-1 and z-1 stay inside the lattice.
        /// </summary>
        public void Draw(System.Numerics.Matrix4x4 matrix, EntityTypes.Color.Color color)
        {
            for(int z = 1; z < _z; z++)
            {
                for(int y = 1; y < _y; y++)
                {
                    for(int x = 1; x < _x; x++)
                    {
                        var p1 = matrix.MultiplyPoint3x4(GetValue(x, y, z));
                        var p2 = matrix.MultiplyPoint3x4(GetValue(x - 1, y, z));
                        var p3 = matrix.MultiplyPoint3x4(GetValue(x, y - 1, z));
                        var p4 = matrix.MultiplyPoint3x4(GetValue(x - 1, y - 1, z));
                        var p5 = matrix.MultiplyPoint3x4(GetValue(x, y, z - 1));
                        var p6 = matrix.MultiplyPoint3x4(GetValue(x - 1, y, z - 1));
                        var p7 = matrix.MultiplyPoint3x4(GetValue(x, y - 1, z - 1));
                        var p8 = matrix.MultiplyPoint3x4(GetValue(x - 1, y - 1, z - 1));

                        EntitiesGizmo.DrawLine("12", p1, p2, color);
                        EntitiesGizmo.DrawLine("23", p3, p4, color);
                        EntitiesGizmo.DrawLine("56", p5, p6, color);
                        EntitiesGizmo.DrawLine("78", p7, p8, color);

                        EntitiesGizmo.DrawLine("13", p1, p3, color);
                        EntitiesGizmo.DrawLine("24", p2, p4, color);
                        EntitiesGizmo.DrawLine("57", p5, p7, color);
                        EntitiesGizmo.DrawLine("68", p6, p8, color);

                        EntitiesGizmo.DrawLine("15", p1, p5, color);
                        EntitiesGizmo.DrawLine("26", p2, p6, color);
                        EntitiesGizmo.DrawLine("37", p3, p7, color);
                        EntitiesGizmo.DrawLine("48", p4, p8, color);

                        int index = calculateIndex(x - 1, y - 1, z - 1);
                        EntitiesGizmo.DrawText(index.ToString(), p8, index.ToString(), 1f, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the same way as Draw, but reaches extend cells past the lattice on every side,
        /// using extrapolated points from GetVirtualValue.
        /// </summary>
        public void DrawExtended(System.Numerics.Matrix4x4 matrix, EntityTypes.Color.Color color, int extend = 1)
        {
            for(int z = 1 - extend; z < _z + extend; z++)
            {
                for(int y = 1 - extend; y < _y + extend; y++)
                {
                    for(int x = 1 - extend; x < _x + extend; x++)
                    {
                        // Cells that reach outside the lattice are drawn grey, and cells inside
                        // use the given color.
                        EntityTypes.Color.Color c = (x < 1 || y < 1 || z < 1 || x > (_x - 1) || y > (_y - 1) || z > (_z - 1)) ? EntityTypes.Color.Color.grey : color;
                        var p1 = matrix.MultiplyPoint3x4(GetVirtualValue(x, y, z));
                        var p2 = matrix.MultiplyPoint3x4(GetVirtualValue(x - 1, y, z));
                        var p3 = matrix.MultiplyPoint3x4(GetVirtualValue(x, y - 1, z));
                        var p4 = matrix.MultiplyPoint3x4(GetVirtualValue(x - 1, y - 1, z));
                        var p5 = matrix.MultiplyPoint3x4(GetVirtualValue(x, y, z - 1));
                        var p6 = matrix.MultiplyPoint3x4(GetVirtualValue(x - 1, y, z - 1));
                        var p7 = matrix.MultiplyPoint3x4(GetVirtualValue(x, y - 1, z - 1));
                        var p8 = matrix.MultiplyPoint3x4(GetVirtualValue(x - 1, y - 1, z - 1));

                        EntitiesGizmo.DrawLine("12", p1, p2, c);
                        EntitiesGizmo.DrawLine("23", p3, p4, c);
                        EntitiesGizmo.DrawLine("56", p5, p6, c);
                        EntitiesGizmo.DrawLine("78", p7, p8, c);

                        EntitiesGizmo.DrawLine("13", p1, p3, c);
                        EntitiesGizmo.DrawLine("24", p2, p4, c);
                        EntitiesGizmo.DrawLine("57", p5, p7, c);
                        EntitiesGizmo.DrawLine("68", p6, p8, c);

                        EntitiesGizmo.DrawLine("15", p1, p5, c);
                        EntitiesGizmo.DrawLine("26", p2, p6, c);
                        EntitiesGizmo.DrawLine("37", p3, p7, c);
                        EntitiesGizmo.DrawLine("48", p4, p8, c);

                        int index = calculateIndex(x - 1, y - 1, z - 1);
                        EntitiesGizmo.DrawText(index.ToString(), p8, index.ToString(), 1f, 0f);
                    }
                }
            }
        }
    }
}
