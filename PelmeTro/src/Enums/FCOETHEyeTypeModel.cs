namespace PelmeTro.Enums
{
    /// <summary>
    /// Device type and model, packed as the advertisement's TypeModel: (type &lt;&lt; 16) | model.
    /// The numbers are this build's; FCOC193STHT1 to FCOC193BTHT2 is the range of accepted sensors.
    /// </summary>
    public enum FCOETHEyeTypeModel : uint
    {
        FCOC193STHT1 = 0x00C1_0001,
        FCOC193BTHT2 = 0x00C1_0004,
        SAU001KH30 = 0x00D2_0001
    }
}
