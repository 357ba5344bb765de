using System;

namespace DataTrac
{
    /// <summary>
    /// Sampling mode; the history code names the modes Flow/Pressure, the pump code
    /// ConstantFlow/ConstantPressure, so each pair is one value.
    /// </summary>
    public enum OperatingMode
    {
        Flow,
        Pressure,
        ConstantFlow = Flow,
        ConstantPressure = Pressure
    }

    public enum RunState
    {
        Idle,
        Running,
        Paused,
        Stopped
    }

    /// <summary>
    /// The four millilitre names all mean mL/min.
    /// </summary>
    public enum FlowUnit
    {
        Milliliters,
        mlpm = Milliliters,
        mLMin = Milliliters,
        MillilitersPerMinute = Milliliters,
        MicrolitersPerMinute,
        LPM,
        SLPM
    }

    public enum AtmosphericPressureUnit
    {
        InHg,
        mmHg,
        mbar,
        Kilopascals
    }

    public enum TemperatureUnit
    {
        Fahrenheit,
        Celsius
    }

    public enum DateFormat
    {
        MDY,
        DMY,
        YMD,
        InternationalDDMMYYYY = DMY
    }

    public enum TimeFormat
    {
        Hour12,
        Hour24,
        TwentyFourHour = Hour24
    }

    /// <summary>
    /// Preset flags as the pump stores them.
    /// </summary>
    [Flags]
    public enum PresetFlags
    {
        ConstantFlow = 1,
        ConstantPressure = 2,
        IsIntermittent = 4
    }

    /// <summary>
    /// The pump's record code, bits 8 and up of a record's status.
    /// </summary>
    public enum HistoryRecordType
    {
        Power,
        Calibrate,
        Fault,
        ManualStart,
        AutomaticStart,
        CalibrationStart,
        ManualResume,
        ManualPause,
        AutomaticStop,
        ManualStop,
        CalibrationCancelled,
        CalibrationAccepted,
        SLPMTooHigh,
        SPLMTooLow,
        MotorLocked,
        MotorDriverFault
    }

    public enum HistoryRecordEvent
    {
        None,
        Run,
        Pause,
        Stop,
        Fault
    }

    public enum EventStatus
    {
        Running,
        Paused,
        Fault
    }
}
