// Stand-in for a loop service of the drive DTM in synchronized mode: it polls the drive's
// status word (ETA) on each pass, and ends when the drive no longer answers.
using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.SysDev.Architecture;

namespace DriveStandIn
{
    public class DrivePollingService : SynchronizedModeAsynchronousServiceLoopBase
    {
        public const string ServiceId = "DrivePolling";
        private const ushort _EtaAddress = 3201;
        private readonly ServiceTools serviceTools;

        public DrivePollingService(DeviceBrick device, ServiceTools serviceTools)
            : base(ServiceId, device)
        {
            this.serviceTools = serviceTools;
        }

        /// <summary>The last status word read, or null before the first pass.</summary>
        public object LastStatusWord { get; private set; }

        public override bool BeforeRun(params object[] arguments)
        {
            return (serviceTools.IsConnected || serviceTools.Connect()) && base.BeforeRun(arguments);
        }

        protected override bool RunOnce(params object[] arguments)
        {
            LastStatusWord = serviceTools.ReadFunctionWithAddress(_EtaAddress);
            return LastStatusWord != null;
        }
    }
}
