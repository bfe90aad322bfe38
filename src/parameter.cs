namespace PanelAssignment
{
    /// <summary>
    /// Keys of the parameters the dialog sets.
    /// </summary>
    public enum parameter : ushort
    {
        Active_Power = 0x832E,
        Active_power_limit_of_unit = 0x832F,
        ILMT = 0x8778,
        VLMT = 0x8779,
        MFR = 0x871E
    }
}
