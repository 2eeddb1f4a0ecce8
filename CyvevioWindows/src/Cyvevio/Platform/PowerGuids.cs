namespace Cyvevio.Platform;

/// <summary>
/// The power settings <see cref="MessageWindow"/> registers for. Each notification carries a
/// DWORD value.
/// </summary>
public static class PowerGuids
{
    /// <summary>GUID_CONSOLE_DISPLAY_STATE: 0 off, 1 on, 2 dimmed.</summary>
    public static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");

    /// <summary>GUID_ACDC_POWER_SOURCE: 0 AC, 1 battery, 2 short-term source such as a UPS.</summary>
    public static readonly Guid AcDcPowerSource = new("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");

    /// <summary>GUID_ENERGY_SAVER_STATUS (Windows 11 energy saver): 0 off, 1 standard, 2 high savings.</summary>
    public static readonly Guid EnergySaverStatus = new("550E8400-E29B-41D4-A716-446655440000");

    /// <summary>GUID_POWER_SAVING_STATUS (battery saver): 0 off, 1 on.</summary>
    public static readonly Guid PowerSavingStatus = new("E00958C0-C213-4ACE-AC77-FECCED2EEEA5");
}
