/*
 * Holds a service GUID and its receive and transmit characteristic GUIDs, with an optional
 * type-model value and version that both default to 0.
 */
using System;

namespace CalsaLix.Types
{
    public class FCOCBleFRAPServiceDef
    {

        public FCOCBleFRAPServiceDef(Guid oUUIDService, Guid oUUIDRx, Guid oUUIDTx, uint unTypeModel = 0, int nVersion = 0)
        {
            TypeModel = unTypeModel;
            Version = nVersion;

            UUIDService = oUUIDService;
            UUIDRx = oUUIDRx;
            UUIDTx = oUUIDTx;
        }

        public uint TypeModel { get; }
        public int Version { get; }
        public Guid UUIDService { get; }
        public Guid UUIDRx { get; }
        public Guid UUIDTx { get; }
    }
}
