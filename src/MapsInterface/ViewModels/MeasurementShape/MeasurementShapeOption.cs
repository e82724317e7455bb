namespace Maps.Plugins.ViewModels.MeasurementShape
{
    /// <summary>
    /// Options for available measurement shapes.
    /// </summary>
    public enum MeasurementShapeOption
    {
        /// <summary>
        /// None is the default value, so an unset option reads as no shape.
        /// </summary>
        None,

        Circular,

        Custom
    }
}
