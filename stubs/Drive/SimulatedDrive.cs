// Stand-in for the drive itself: a simulated drive that keeps its parameters as 16-bit registers
// by Modbus address, with a lock, three configurations (CNFS tells the active one; the registers
// of its configuration files are kept per configuration), configuration files read and written
// whole (their registers' words, high byte first), an EEPROM save that keeps ETI busy for a
// while, and a link that can be cut off.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace DriveStandIn
{
    public class SimulatedDrive
    {
        public const ushort CnfsAddress = 8402, CmiAddress = 8504, EtiAddress = 3206;
        public const ushort EtaAddress = 3201, RfrAddress = 3202, HmisAddress = 3240, Lrs1Address = 8920;
        public const ushort CmiSaveFlag = 0x0002, EtiEepromAccessFlag = 0x0001, Lrs1MotorRunningFlag = 0x0004;
        public const ushort EtaOperationEnabled = 0x0027, EtaSwitchedOn = 0x0023, HmisReady = 0, HmisRunning = 3;

        private readonly object driveLock = new object();
        private readonly Dictionary<ushort, ushort> registers = new Dictionary<ushort, ushort>();
        private readonly Dictionary<string, ushort[]> files = new Dictionary<string, ushort[]>();
        private readonly Dictionary<ConfigurationTools.ConfigurationId, Dictionary<ushort, ushort>> configurationRegisters = new Dictionary<ConfigurationTools.ConfigurationId, Dictionary<ushort, ushort>>();
        private DateTime eepromAccessEnd = DateTime.MinValue;
        private object lockId;
        private int lockCount;

        public SimulatedDrive()
        {
            IsReachable = true;
            EepromAccessDuration = TimeSpan.FromMilliseconds(200);
            LockedConfiguration = ConfigurationTools.ConfigurationId.No;
        }

        private bool isReachable;

        /// <summary>False once the drive is cut off: it then answers nothing, and its watchdog drops the lock.</summary>
        public bool IsReachable
        {
            get { lock (driveLock) { return isReachable; } }
            set
            {
                lock (driveLock)
                {
                    isReachable = value;
                    if (!value)
                    {
                        lockId = null;
                        LockStates = LockStates.Read;
                        LockedConfiguration = ConfigurationTools.ConfigurationId.No;
                    }
                }
            }
        }

        /// <summary>How long ETI reports an EEPROM access after a save is asked through CMI.</summary>
        public TimeSpan EepromAccessDuration { get; set; }

        public LockStates LockStates { get; private set; }
        public ConfigurationTools.ConfigurationId LockedConfiguration { get; private set; }
        public object LockId { get { lock (driveLock) { return lockId; } } }

        /// <summary>Reads "address=value" lines (decimal) into the registers.</summary>
        public void LoadRegisters(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split('=');
                if (parts.Length == 2 && !line.StartsWith("//", StringComparison.Ordinal))
                {
                    SetRegister(ushort.Parse(parts[0].Trim()), unchecked((ushort)int.Parse(parts[1].Trim())));
                }
            }
        }

        /// <summary>Sets a register from the drive's side, whether reachable or not.</summary>
        public void SetRegister(ushort address, ushort value)
        {
            lock (driveLock) { registers[address] = value; }
        }

        public ushort GetRegister(ushort address)
        {
            lock (driveLock)
            {
                ushort value;
                registers.TryGetValue(address, out value);
                if (address == EtiAddress && DateTime.UtcNow < eepromAccessEnd)
                {
                    value |= EtiEepromAccessFlag;
                }
                return value;
            }
        }

        /// <summary>Takes a register away: reads of it fail from then on.</summary>
        public void RemoveRegister(ushort address)
        {
            lock (driveLock) { registers.Remove(address); }
        }

        /// <summary>Runs the motor at the given output frequency (RFR): ETA, LRS1 and HMIS say so.</summary>
        public void StartMotor(ushort frequency)
        {
            lock (driveLock)
            {
                registers[EtaAddress] = EtaOperationEnabled;
                registers[Lrs1Address] = (ushort)(GetRegister(Lrs1Address) | Lrs1MotorRunningFlag);
                registers[HmisAddress] = HmisRunning;
                registers[RfrAddress] = frequency;
            }
        }

        public void StopMotor()
        {
            lock (driveLock)
            {
                registers[EtaAddress] = EtaSwitchedOn;
                registers[Lrs1Address] = (ushort)(GetRegister(Lrs1Address) & ~Lrs1MotorRunningFlag);
                registers[HmisAddress] = HmisReady;
                registers[RfrAddress] = 0;
            }
        }

        public bool MotorRuns
        {
            get { return (GetRegister(Lrs1Address) & Lrs1MotorRunningFlag) != 0; }
        }

        public bool HasRegister(ushort address)
        {
            lock (driveLock) { return registers.ContainsKey(address); }
        }

        /// <summary>A read over the link: null when the drive is cut off or has no such register.</summary>
        public ushort? Read(ushort address)
        {
            if (!IsReachable || !HasRegister(address))
            {
                return null;
            }
            return GetRegister(address);
        }

        /// <summary>A write over the link, refused when cut off, unknown, or locked by another.</summary>
        public bool Write(object writerLockId, ushort address, ushort value)
        {
            lock (driveLock)
            {
                if (!IsReachable || !registers.ContainsKey(address) || (lockId != null && !Equals(lockId, writerLockId)))
                {
                    return false;
                }
                if (address == CmiAddress && (value & CmiSaveFlag) != 0)
                {
                    eepromAccessEnd = DateTime.UtcNow + EepromAccessDuration;
                    value = (ushort)(value & ~CmiSaveFlag);
                }
                registers[address] = value;
                return true;
            }
        }

        public ConfigurationTools.ConfigurationId ActiveConfiguration
        {
            get { return ConfigurationTools._GetActiveConfiguration(GetRegister(CnfsAddress)); }
        }

        /// <summary>Makes another configuration active (CNFS tells it).</summary>
        public bool SwitchConfiguration(ConfigurationTools.ConfigurationId configuration)
        {
            if (!IsReachable || configuration < ConfigurationTools.ConfigurationId.Conf0 || configuration > ConfigurationTools.ConfigurationId.Conf2)
            {
                return false;
            }
            lock (driveLock)
            {
                List<ushort> fileAddresses = files.Values.SelectMany(addresses => addresses).ToList();
                configurationRegisters[ActiveConfiguration] = fileAddresses.ToDictionary(address => address, address => registers[address]);
                Dictionary<ushort, ushort> kept;
                if (configurationRegisters.TryGetValue(configuration, out kept))
                {
                    foreach (KeyValuePair<ushort, ushort> register in kept)
                    {
                        registers[register.Key] = register.Value;
                    }
                }
                registers[CnfsAddress] = (ushort)configuration;
            }
            return true;
        }

        /// <summary>Makes a configuration file of the drive out of these registers.</summary>
        public void DefineFile(string fileName, IEnumerable<ushort> addresses)
        {
            lock (driveLock) { files[fileName] = addresses.ToArray(); }
        }

        public void RemoveFile(string fileName)
        {
            lock (driveLock) { files.Remove(fileName); }
        }

        /// <summary>A file read over the link: null when cut off or unknown.</summary>
        public byte[] ReadFile(string fileName)
        {
            lock (driveLock)
            {
                ushort[] addresses;
                if (!IsReachable || !files.TryGetValue(fileName, out addresses))
                {
                    return null;
                }
                return addresses.SelectMany(address => new[] { (byte)(registers[address] >> 8), (byte)registers[address] }).ToArray();
            }
        }

        /// <summary>A file write over the link, refused when cut off, unknown, of another size, or locked by another.</summary>
        public bool WriteFile(object writerLockId, string fileName, byte[] content)
        {
            lock (driveLock)
            {
                ushort[] addresses;
                if (!IsReachable || !files.TryGetValue(fileName, out addresses) || content == null || content.Length != 2 * addresses.Length
                    || (lockId != null && !Equals(lockId, writerLockId)))
                {
                    return false;
                }
                for (int i = 0; i < addresses.Length; i++)
                {
                    registers[addresses[i]] = (ushort)((content[2 * i] << 8) | content[2 * i + 1]);
                }
                return true;
            }
        }

        /// <summary>
        /// Locks the drive for an owner (a new lock when <paramref name="ownerLockId"/> is null):
        /// answers the lock id, or null when cut off or locked by another owner.
        /// </summary>
        public object Lock(object ownerLockId, LockStates lockStates, ConfigurationTools.ConfigurationId configuration)
        {
            lock (driveLock)
            {
                if (!IsReachable || (lockId != null && !Equals(lockId, ownerLockId)))
                {
                    return null;
                }
                if (lockId == null)
                {
                    lockId = ++lockCount;
                }
                LockStates = lockStates;
                LockedConfiguration = configuration == ConfigurationTools.ConfigurationId.No ? ActiveConfiguration : configuration;
                return lockId;
            }
        }

        public bool Unlock(object ownerLockId)
        {
            lock (driveLock)
            {
                if (!IsReachable || lockId == null || !Equals(lockId, ownerLockId))
                {
                    return false;
                }
                lockId = null;
                LockStates = LockStates.Read;
                LockedConfiguration = ConfigurationTools.ConfigurationId.No;
                return true;
            }
        }
    }
}
