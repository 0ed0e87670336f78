using PelmeTro.Enums;
using PelmeTro.Interfaces;

namespace PelmeTro.EventArguments
{
    /// <summary>
    /// Class associated to connection event arguments
    /// </summary>
    public class FCOCConnectionEventArgs
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="oConnectionEvent"> The connection event (connection or disconnection) </param>
        /// <param name="oTHEyeDevice"> The THEye device at the origin of the event </param>
        public FCOCConnectionEventArgs(FCOEConnectionEvents oConnectionEvent, FCOITHEyeDeviceBase oTHEyeDevice)
        {
            // Both values are fixed at construction, because the setters are private.
            ConnectionEvent = oConnectionEvent;
            THEyeDevice = oTHEyeDevice;
        }

        /// <summary>
        /// Connection event getter
        /// </summary>
        public FCOEConnectionEvents ConnectionEvent { get; private set; }

        /// <summary>
        /// THEye device getter
        /// </summary>
        public FCOITHEyeDeviceBase THEyeDevice { get; private set; }
    }
}
