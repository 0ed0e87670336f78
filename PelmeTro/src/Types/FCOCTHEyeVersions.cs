using PelmeTro.Enums;

namespace PelmeTro.Types
{
    /// <summary>
    /// Version and type registers of a device.
    /// </summary>
    public class FCOCTHEyeVersions
    {
        public FCOCTHEyeVersions(uint unVersionRegister, uint unTypeRegister)
        {
            Versions = unVersionRegister;
            TypeModel = (FCOETHEyeTypeModel)unTypeRegister;
        }

        public FCOETHEyeTypeModel TypeModel { get; }

        public uint Versions { get; }
    }
}
