namespace EntitiesExporters.Exporters.Enumerables
{
    /// <summary>The exporters ExporterWrapper can create, one per format with an exporter.</summary>
    public enum ExporterEnum
    {
        FbxExporter,
        BvhExporter,
        GLTFExporter,
        CSVExporter,
    }
}
