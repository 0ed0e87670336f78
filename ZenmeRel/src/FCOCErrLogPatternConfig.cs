/*
 * Global switches, read for every formatted line: timestamp, caller file and line, method name.
 */
namespace ZenmeRel
{
    public static class FCOCErrLogPatternConfig
    {
        public static bool DateTimeIncluded { get; set; } = true;

        public static bool TORTEDORClassNameIncluded { get; set; } = true;

        public static bool MethodNameIncluded { get; set; } = false;
    }
}
