using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using Jalterex.Functional;
using UI.Core.Conventions;
using UI.Core.Helpers.Enums.AdvancedCommand;

namespace UI.Core.Communication.Commands.AdvancedCommands
{
    /// <summary>
    /// Creates the advanced commands that the device's protocol version and status protocol features offer;
    /// any other is not created. Until told otherwise the factory assumes the latest protocol version and no optional features.
    /// </summary>
    public sealed class CommandFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const byte AdvancedProtocolId = 0x01;

        private static readonly Version V10 = new Version(1, 0);
        private static readonly Version V11 = new Version(1, 1);
        private static readonly Version V12 = new Version(1, 2);
        private static readonly Version V13 = new Version(1, 3);
        private static readonly Version V14 = new Version(1, 4);
        private static readonly Version V15 = new Version(1, 5);

        private sealed class Entry
        {
            public Entry(ResponseId expectedResponseId, Version minimumVersion, StatusProtocolFeatures requiredFeature = StatusProtocolFeatures.None)
            {
                ExpectedResponseId = expectedResponseId;
                MinimumVersion = minimumVersion;
                RequiredFeature = requiredFeature;
            }

            public ResponseId ExpectedResponseId { get; }

            public Version MinimumVersion { get; }

            public StatusProtocolFeatures RequiredFeature { get; }
        }

        // command -> (expected response, minimum protocol version, required feature); the command code is the CommandId value.
        private static readonly Dictionary<CommandId, Entry> Table = new Dictionary<CommandId, Entry>
        {
            { CommandId.RecordsReadRequest, new Entry(ResponseId.Ack, V10) },
            { CommandId.RecordsReadConfirm, new Entry(ResponseId.Ack, V10) },
            { CommandId.RecordsDelete, new Entry(ResponseId.Ack, V10) },
            { CommandId.GetStatusData, new Entry(ResponseId.StatusData, V10) },
            { CommandId.RequestIoInfo, new Entry(ResponseId.StatusData, V10) },
            { CommandId.RequestLlsFuelIds, new Entry(ResponseId.SensorIds, V10) },
            { CommandId.RequestDallasTemperatureIds, new Entry(ResponseId.SensorIds, V10) },
            { CommandId.FormatSdCard, new Entry(ResponseId.Ack, V10) },
            { CommandId.ResetSentDataCounters, new Entry(ResponseId.Ack, V10) },
            { CommandId.ResetReceivedDataCounters, new Entry(ResponseId.Ack, V10) },
            { CommandId.ResetSentSmsCounters, new Entry(ResponseId.Ack, V10) },
            { CommandId.ResetReceivedSmsCounters, new Entry(ResponseId.Ack, V10) },
            { CommandId.Dout, new Entry(ResponseId.Ack, V10) },
            { CommandId.GetExtendedStatusData, new Entry(ResponseId.ExtendedStatusData, V11) },
            { CommandId.RequestObdInfo, new Entry(ResponseId.StatusData, V11, StatusProtocolFeatures.ObdStatus) },
            { CommandId.RequestLvcanInfo, new Entry(ResponseId.StatusData, V11, StatusProtocolFeatures.LvCanStatus) },
            { CommandId.CheckTsmConnection, new Entry(ResponseId.TsmConnectionState, V11) },
            { CommandId.StartDiscoveringBleDevices, new Entry(ResponseId.BleDeviceInfo, V12) },
            { CommandId.GetBleAvailableServices, new Entry(ResponseId.BleServices, V12) },
            { CommandId.StartCapturingAccData, new Entry(ResponseId.AccCaptureState, V12) },
            { CommandId.StopCapturingAccData, new Entry(ResponseId.Ack, V12) },
            { CommandId.UploadCapturedAccData, new Entry(ResponseId.AccData, V12) },
            { CommandId.FileManagement, new Entry(ResponseId.DownloadItem, V13) },
            { CommandId.FileDataPacket, new Entry(ResponseId.FileDataPacketAck, V13) },
            { CommandId.FileDownloadRequest, new Entry(ResponseId.DownloadItemItemChunk, V13) },
            { CommandId.RequestLvCanProgramNumbers, new Entry(ResponseId.RequestLvCanProgramNumbersInfoMessage, V14, StatusProtocolFeatures.LvCanStatus) },
            { CommandId.RequestLoginListIds, new Entry(ResponseId.LoginListContinuity, V14) },
            { CommandId.ConnectToLock, new Entry(ResponseId.LockCommandResult, V15, StatusProtocolFeatures.Tst100LockFunctionality) },
            { CommandId.UpdateLockStatus, new Entry(ResponseId.LockCommandResult, V15, StatusProtocolFeatures.Tst100LockFunctionality) },
            { CommandId.UnlockLock, new Entry(ResponseId.LockCommandResult, V15, StatusProtocolFeatures.Tst100LockFunctionality) },
            { CommandId.LockPasswordChange, new Entry(ResponseId.LockCommandResult, V15, StatusProtocolFeatures.Tst100LockFunctionality) }
        };

        private Version _protocolVersion = V15;
        private StatusProtocolFeatures _features = StatusProtocolFeatures.None;
        private int _requestId;

        public void UpdateProtocolVersion(Version protocolVersion)
        {
            _protocolVersion = protocolVersion ?? V15;
        }

        public void UpdateStatusProtocolFeatures(StatusProtocolFeatures statusProtocolFeatures)
        {
            _features = statusProtocolFeatures;
        }

        public Maybe<AdvancedCommand> CreateCommand(CommandId commandId, int timeoutOverride)
        {
            return CreateCommand(commandId, new byte[0], timeoutOverride);
        }

        public Maybe<AdvancedCommand> CreateCommand(CommandId commandId, byte[] payload, int timeoutOverride)
        {
            if (!Table.TryGetValue(commandId, out Entry entry))
            {
                Log.ErrorFormat("Unknown advanced command {0}", commandId);
                return Maybe<AdvancedCommand>.None;
            }

            if (_protocolVersion < entry.MinimumVersion)
            {
                Log.WarnFormat("Command {0} needs protocol version {1}, the device has {2}", commandId, entry.MinimumVersion, _protocolVersion);
                return Maybe<AdvancedCommand>.None;
            }

            if (!_features.HasFlag(entry.RequiredFeature))
            {
                Log.WarnFormat("Command {0} needs the {1} feature, which the device does not offer", commandId, entry.RequiredFeature);
                return Maybe<AdvancedCommand>.None;
            }

            var requestId = (byte)Interlocked.Increment(ref _requestId);
            return new AdvancedCommand(AdvancedProtocolId, requestId, commandId, entry.ExpectedResponseId, payload, timeoutOverride);
        }
    }
}
