namespace PelmeTro.Types
{
    /// <summary>
    /// Alert limits of one measure.
    /// </summary>
    public class FCOCTHEyeLimits
    {
        public float LimitUp { get; set; }

        public float LimitDown { get; set; }
    }
}
