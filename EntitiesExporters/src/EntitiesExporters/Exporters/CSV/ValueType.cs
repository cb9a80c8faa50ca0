namespace EntitiesExporters.Exporters.CSV
{
    /// <summary>The kind of value a CSV cell holds; each kind fills three columns (X, Y, Z).</summary>
    public enum ValueType
    {
        Position,
        Velocity,
        AngularVelocity,
        Acceleration,
        AngularAcceleration,
    }
}
