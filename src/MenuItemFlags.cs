/// <summary>
/// Menu item flags; mfUnchecked, mfString and mfByCommand are zero, so bitwise tests cannot detect
/// them.
/// </summary>
public enum MenuItemFlags
{
    mfUnchecked = 0x000, // Same as mfString
    mfString = 0x0000,
    mfDisabled = 0x0002,
    mfGrayed = 0x0001,
    mfChecked = 0x0008,
    mfPopup = 0x0010,
    mfBarBreak = 0x0020,
    mfBreak = 0x0040,
    mfByPosition = 0x0400,
    mfByCommand = 0x0000,
    mfSeparator = 0x0800
};
