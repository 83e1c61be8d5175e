namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs;


/// <summary>
/// Reports GPIO bit values for a device. Only bits set in Mask are meaningful in Value. For
/// example, Mask 0x5 with Value 0x4 means bit 2 is high, bit 0 is low, and other bits are unknown.
/// </summary>
public class GpioStatusChangedEventArgs : StatusChangedEventArgs
{
    /// <summary>
    /// Gets the name of the device.
    /// </summary>
    public string DeviceName { get; }

    /// <summary>
    /// Gets the bitmask of GPIO bits that currently valid (i.e. have known values).
    /// </summary>
    public uint Mask { get; }

    /// <summary>
    /// Gets the current values of the specified GPIO bits in the mask.
    /// </summary>
    public uint Value { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GpioStatusChangedEventArgs"/> class.
    /// </summary>
    /// <param name="deviceName">The name of the device.</param>
    /// <param name="mask">A mask of GPIO bits that are represented by <paramref name="value"/>.</param>
    /// <param name="value">The value of the GPIO bits.</param>
    public GpioStatusChangedEventArgs(string deviceName, uint mask, uint value)
        : base(StatusChangedType.GPIO)
    {
        DeviceName = deviceName;
        Mask = mask;
        Value = value;
    }
}
