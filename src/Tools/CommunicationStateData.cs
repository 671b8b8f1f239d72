using System;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// The communication state shared by every ServiceTools and ConnectionTools of a kernel (it
    /// is kept in the DTM storage under "GlobalCommunicationData"). Setting a loss raises
    /// <see cref="communicationLost"/> for its subscribers.
    /// </summary>
    public class CommunicationStateData
    {
        public delegate void CommunicationLossDelegate();

        public event CommunicationLossDelegate communicationLost;

        private readonly object stateLock = new object();
        private bool hasCommunicationLoss;
        private bool communicationLossAutoReset;

        /// <summary>The loss flag; its change to true is told to the communicationLost subscribers.</summary>
        public bool HasCommunicationLoss
        {
            get
            {
                lock (stateLock)
                {
                    return hasCommunicationLoss;
                }
            }
            set
            {
                bool lossStarts;
                lock (stateLock)
                {
                    lossStarts = value && !hasCommunicationLoss;
                    hasCommunicationLoss = value;
                }
                CommunicationLossDelegate handler = communicationLost;
                if (lossStarts && handler != null)
                {
                    handler();
                }
            }
        }

        /// <summary>Whether the loss is cleared by itself once the drive answers again.</summary>
        public bool CommunicationLossAutoReset
        {
            get
            {
                lock (stateLock)
                {
                    return communicationLossAutoReset;
                }
            }
            set
            {
                lock (stateLock)
                {
                    communicationLossAutoReset = value;
                }
            }
        }
    }
}
