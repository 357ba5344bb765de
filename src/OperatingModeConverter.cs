namespace DataTrac
{
    /// <summary>
    /// Binds OperatingMode values through the shared EnumConverter behaviour, with no additions.
    /// </summary>
    public class OperatingModeConverter : EnumConverter<OperatingMode>
    {
    }

    /// <summary>
    /// Binds the Run, Pause and Stop buttons to a pump's RunState.
    /// </summary>
    public class RunStateConverter : EnumConverter<RunState>
    {
    }
}
