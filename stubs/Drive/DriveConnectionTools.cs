// Stand-in for the drive DTM's ConnectionTools: connections to the simulated drive per owner
// id, each with its own lock of the drive.
using System.Collections.Generic;

using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.ProtMgr.Architecture;

namespace DriveStandIn
{
    public class DriveConnectionTools : ConnectionTools
    {
        private class Connection
        {
            public object LockId;
        }

        private readonly SimulatedDrive drive;
        private readonly Dictionary<string, Connection> connections = new Dictionary<string, Connection>();

        public DriveConnectionTools(IKernel kernel, IProtocolsManagerPort protocolsManager, SimulatedDrive drive)
            : base(kernel, protocolsManager)
        {
            this.drive = drive;
        }

        /// <summary>True while the drive answers; a drive that does not is reported as a communication loss.</summary>
        public override bool CheckConnectionClosed()
        {
            return !CheckAndSetCommunicationLost();
        }

        public override object Connect(string ownerId)
        {
            if (HasGlobalCommunicationLost || !CheckConnectionClosed())
            {
                return null;
            }
            lock (connections)
            {
                Connection connection;
                if (!connections.TryGetValue(ownerId, out connection))
                {
                    connection = new Connection();
                    connections[ownerId] = connection;
                }
                return connection;
            }
        }

        public override bool Disconnect(string ownerId)
        {
            Connection connection = Find(ownerId);
            if (connection == null)
            {
                return false;
            }
            if (connection.LockId != null)
            {
                UnlockDevice(ownerId);
            }
            lock (connections) { connections.Remove(ownerId); }
            return true;
        }

        public override bool IsConnected(string ownerId)
        {
            return Find(ownerId) != null;
        }

        public override object GetConnectionData(string ownerId)
        {
            return Find(ownerId);
        }

        public override bool LockDevice(string ownerId, LockStates lockStates, ushort configurationIndex)
        {
            Connection connection = Find(ownerId);
            object lockId = connection == null ? null
                : drive.Lock(connection.LockId, lockStates, configurationIndex == _DefaultLockedConfigurationIndex
                    ? ConfigurationTools.ConfigurationId.No : ConfigurationTools._ConvertNumberToDriveConfiguration(configurationIndex));
            if (lockId == null)
            {
                CheckAndSetCommunicationLost();
                return false;
            }
            connection.LockId = lockId;
            return true;
        }

        public override bool UnlockDevice(string ownerId)
        {
            Connection connection = Find(ownerId);
            bool unlocked = connection != null && drive.Unlock(connection.LockId);
            if (connection != null)
            {
                connection.LockId = null;
            }
            return unlocked;
        }

        public override LockStates GetDeviceLockStatus(string ownerId)
        {
            return GetDeviceLockedState(ownerId) ? drive.LockStates : LockStates.Read;
        }

        public override bool GetDeviceLockedState(string ownerId)
        {
            Connection connection = Find(ownerId);
            return connection != null && connection.LockId != null && Equals(connection.LockId, drive.LockId);
        }

        public override object GetUntypedLockId(string ownerId)
        {
            Connection connection = Find(ownerId);
            return connection == null ? null : connection.LockId;
        }

        private Connection Find(string ownerId)
        {
            lock (connections)
            {
                Connection connection;
                connections.TryGetValue(ownerId, out connection);
                return connection;
            }
        }
    }
}
