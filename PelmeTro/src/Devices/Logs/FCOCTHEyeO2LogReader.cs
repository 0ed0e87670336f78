/*
 * Reuses the temperature and humidity log decoding unchanged and adds no members of its own.
 */
namespace PelmeTro.Devices.Logs
{
    public class FCOCTHEyeO2LogReader : FCOCTHEyeTHLogReader
    {
    }
}
