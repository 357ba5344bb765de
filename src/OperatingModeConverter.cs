namespace DataTrac
{
    /// <summary>
    /// Binds OperatingMode values through the shared EnumConverter behaviour, with no additions.
    /// </summary>
    public class OperatingModeConverter : EnumConverter<OperatingMode>
    {
    }
}
