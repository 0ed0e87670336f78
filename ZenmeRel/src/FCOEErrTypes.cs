/*
 * Output modes choosing how the error log redirects console output.
 */
namespace ZenmeRel
{
    public enum FCOEErrTypes
    {
        STD,
        CONSOLE,
        POPUPS,
        FILE,
        CONSOLE_AND_FILE
    }
}
