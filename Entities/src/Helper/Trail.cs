/*
 * Keeps a fixed-size ring of recent positions, each with a float weight stored in W. Draw connects
 * neighbouring slots with line gizmos, colouring each segment by the average weight of its two
 * ends. _index is the slot last written, and _fill grows as slots are used until it reaches Length
 * - 1 after the first wrap.
 */
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using Entities.Persistence;

namespace Entities.Helper
{
    public class Trail
    {
        private Vector4[] _buffer;
        private int _index;
        private int _fill;

        public void Add(Vector3 position)
        {
            // Points added without a weight get 1.
            Add(position, 1f);
        }

        public void AddIfNew(Vector3 position)
        {
            if(Last() != position)
            {
                Add(position);
            }
        }

        public void Add(Vector3 position, float value)
        {
            // With a buffer of 3, successive Adds write slots 0, 1, 2, 0, …. Meanwhile _fill moves
            // 0, 0, 1, 2 and then stays at 2.
            _index++;
            if(_fill < _index)
            {
                _fill = _index - 1;
            }

            if(_index > _buffer.Length - 1)
            {
                _index = 0;
            }

            _buffer[_index] = new Vector4(position.X, position.Y, position.Z, value);
        }

        public Vector3 Last()
        {
            if (_index > 0)
            {
                return _buffer[_index - 1].GetVector3();
            }
            else
            {
                return _buffer[_buffer.Length - 1].GetVector3();
            }
        }

        private void DrawLineColor(Vector4 from, Vector4 to, Color color1, Color color2)
        {
            // The blend factor is the mean of the two W values, so weights 0 and 1 blend at 0.5.
            EntitiesGizmo.DrawLine("", from.GetVector3(), to.GetVector3(), Color.LerpHSL(color1, color2, ((from.W+to.W) * 0.5f)));
        }

        public void Draw(Color color)
        {
            Draw(color, color);
        }

        public void Draw(Color color, Color SecondColor)
        {
            // The first loop joins slots 0 to _index, the newest run. The second joins the older
            // slots after _index up to _fill. The last step closes the gap across the wrap, from
            // slot 0 back to the last slot, only once the buffer has been filled.
            for (int i = 0; i < _index; i++)
            {
                DrawLineColor(_buffer[i + 1], _buffer[i], color, SecondColor);
            }

            for (int i = _index + 1; i < _fill; i++)
            {
                DrawLineColor(_buffer[i + 1], _buffer[i], color, SecondColor);
            }

            if (_fill + 1 == _buffer.Length && _index < _fill)
            {
                DrawLineColor(_buffer[0], _buffer[_fill], color, SecondColor);
            }
        }

        public Trail(int bufferSize = 100)
        {
            _buffer = new Vector4[bufferSize];
            // _index starts at -1 so the first Add writes slot 0.
            _index = -1;
        }
    }
}
