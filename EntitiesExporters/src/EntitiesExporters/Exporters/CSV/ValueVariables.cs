/*
 * Pairs a ValueType with a float value, which is zero unless given to the constructor.
 */
using System.Numerics;

namespace EntitiesExporters.Exporters.CSV
{
  public struct ValueVariables
  {
    public ValueType type;
    public float value;

    public ValueVariables(ValueType type, float value = 0)
    {
      this.type = type;
      this.value = value;
    }
  }
}
