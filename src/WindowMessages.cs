/// <summary>
/// Window message identifiers; each value must equal the platform's message number.
/// </summary>
public enum WindowMessages
{
    wmSysCommand = 0x112
}
