using System;
using Newtonsoft.Json;

namespace EntitiesExporters.Exporters.CSV
{
  /// <summary>
  /// Serializable Struct to define parameters to write in the csv file.
  /// </summary>
  [Serializable]
  public struct CSVOptions
  {
    /// <summary>
    /// JSON property names are fixed to keep saved option files readable.
    /// </summary>
    [JsonProperty("usePosition")] public bool usePosition;

    [JsonProperty("useVelocity")] public bool useVelocity;

    [JsonProperty("useAngularVelocity")] public bool useAngularVelocity;

    [JsonProperty("useAcceleration")] public bool useAcceleration;

    [JsonProperty("useAngularAcceleration")] public bool useAngularAcceleration;

    /// <summary>
    /// Initializes a new instance of the <see cref="CSVOptions"/> struct.
    /// </summary>
    public CSVOptions()
    {
      usePosition = false;
      useVelocity = false;
      useAngularVelocity = false;
      useAcceleration = false;
      useAngularAcceleration = false;
    }

    public CSVOptions(bool position, bool velocity, bool angularVelocity, bool acceleration, bool angularAcceleration)
    {
      usePosition = position;
      useVelocity = velocity;
      useAngularVelocity = angularVelocity;
      useAcceleration = acceleration;
      useAngularAcceleration = angularAcceleration;
    }
  }
}
