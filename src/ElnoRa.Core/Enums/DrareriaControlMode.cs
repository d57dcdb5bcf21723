namespace ElnoRa.Core;

/// <summary>Ordered DRARERIA control ladder: each mode grants more authority than the one before.</summary>
public enum DrareriaControlMode
{
    /// <summary>
    /// ValidateInput rejects modes below Shadow by numeric comparison, so this order matters.
    /// </summary>
    Off = 0,
    Observe = 1,
    Shadow = 2,
    Advisory = 3,
    Controlled = 4,
    Automatic = 5
}
