using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SerialPortWrapper;
using Jalterex.Functional;
using Jalterex.Firmware;
using UI.Core.Communication.Commands;
using UI.Core.Communication.Commands.AdvancedCommands;
using UI.Core.Communication.Commands.BluetoothControlCommands;
using UI.Core.Communication.Commands.KeywordCommands;
using UI.Core.Communication.Commands.StoreConfiguration;
using UI.Core.Communication.DeviceExceptionalFeatures;
using UI.Core.Communication.Events.CertificateUpload;
using UI.Core.Communication.Events.FileDownload;
using UI.Core.Communication.Interfaces;
using UI.Core.Communication.Models;
using UI.Core.Communication.Models.FileManagement;
using UI.Core.Communication.ResponseHandlers;
using UI.Core.Communication.Responses;
using UI.Core.Communication.Responses.AdvancedResponses;
using UI.Core.Communication.Responses.AdvancedResponses.Parsers;
using UI.Core.Container;
using UI.Core.Conventions;
using UI.Core.EventMessenger;
using UI.Core.Helpers;
using UI.Core.Helpers.Enums;
using UI.Core.Helpers.Enums.AdvancedCommand;
using UI.Core.Helpers.Enums.FileManagement;
using UI.Core.Helpers.Extensions;
using UI.Core.Helpers.Writers;
using Unity;

namespace UI.Core.Communication.ConnectionManagers
{
    public sealed class ConnectionManager : IConnectionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int SerialPortReadRecordsTimeout = 30 * 1000;
        private const int BlueToothReadRecordsTimeout = 60 * 1000;

        private readonly CommandFactory _commandFactory = new CommandFactory();
        private readonly AsyncSemaphore _semaphore = new AsyncSemaphore();

        public static ConnectionManager CreateSerial()
        {
            return new ConnectionManager(SerialPortWrapper.Link.SerialPort(), 10 * 1000);
        }

        public static ConnectionManager CreateBlueTooth()
        {
            return new ConnectionManager(SerialPortWrapper.Link.BlueTooth(), SerialPortReadRecordsTimeout);
        }

        public ILogInListResponseHandler LogInListResponseHandler { get; set; } = DependencyFactory.Container.Resolve<ILogInListResponseHandler>();

        private ConnectionManager(ILink link, int timeout)
        {
            Link = link;
            Timeout = timeout;
        }

        public ILink Link { get; }

        public int Timeout { get; }

        private async Task<Result> InternalConnect(CancellationToken cancellationToken)
        {
            return await Link
                .WriteAsync(ConnectCommand.Default, cancellationToken)
                .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(t => Link.ReadAsync(t, Encoding.ASCII.GetBytes("<CFG_CONNECT>\r")), Timeout, "Connect command timeout", cancellationToken).ToResult("Failed to get connect response", Log))
                .Ensure(x => x.Text.Contains("<CFG_CONNECT>\r"), "While connecting to device, response to 'cfg_connect' was unexpected")
                .ConfigureAwait(false);
        }

        public async Task<Result<DeviceInfo>> GetDeviceInfo(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await GetDeviceInfoInternal(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private Task<Result<DeviceInfo>> GetDeviceInfoInternal(CancellationToken cancellationToken)
        {
            return Link.WriteAsync(InfoCommand.Default, cancellationToken)
                .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token), Timeout, "Info command timed out", cancellationToken).ToResult("Not connected", Log))
                .OnSuccess(infoResponse => GetDeviceInfo(infoResponse).ToResult("Failed to get info", Log));
        }

        public async Task<Result<DeviceInfo>> GetDeviceInfoFromPort(string target, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await GetDeviceInfoFromPortInternal(target, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<UartBootModeStatusType>> GetUartBootModeStatus(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                UartBootModeStatusCommand command = UartBootModeStatusCommand.Default;
                Result<Response> result = await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[]{ 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to get uart boot mode status"));

                if (result.IsFailure)
                    return Result.Fail<UartBootModeStatusType>(result.Error, Log);

                if (result.Value.Text.Length < command.ResponseBase.Length + command.ValueLength)
                    return Result.Fail<UartBootModeStatusType>("Invalid uart boot mode status response received " + result.Value.Text, Log);

                if (!Enum.TryParse(result.Value.Text.Substring(command.ResponseBase.Length, command.ValueLength), out UartBootModeStatusType boot))
                    return Result.Fail<UartBootModeStatusType>("Invalid uart boot mode status response received " + result.Value.Text, Log);

                return Result.Ok(boot);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<DeviceInfo>> GetDeviceInfoFromPortInternal(string target, CancellationToken cancellationToken)
        {
            if (Link.LinkCreated)
            {
                return Result.Fail<DeviceInfo>($"Tried to get info from {target}, but link is already busy");
            }

            Log.DebugFormat("Connecting to {0}", target);
            Result<DeviceInfo> deviceInfo = await Link
                .OpenAsync(target, cancellationToken)
                .OnSuccess(() => Link.WriteAsync(DisableLogCommand.Default, cancellationToken))
                .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token), Timeout, "Log disable timeout", cancellationToken).ToResult("Not connected", Log))
                .OnSuccess(_ => GetDeviceInfoInternal(cancellationToken))
                .ConfigureAwait(false);

            if (deviceInfo.IsSuccess)
                await Link.WriteAsync(EnableLogCommand.Default, cancellationToken).ConfigureAwait(false);

            Link.Close();
            Log.DebugFormat("Finished with {0}", target);
            return deviceInfo;
        }

        public async Task<LinkGuard> LockAsync(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new LinkGuard(this._semaphore, Link);
        }

        public async Task<Result> Connect(string target, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Result result = await Link.OpenAsync(target, cancellationToken).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    Link.Close();
                    Log.Error(result.Error);
                    return result;
                }

                Result connectionResult = await InternalConnect(cancellationToken).ConfigureAwait(false);
                if (!connectionResult.IsSuccess)
                {
                    Log.Error(connectionResult.Error);
                    return connectionResult;
                }

                return Result.Ok();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> Disconnect(string target, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Link.WriteAsync(DisconnectCommand.Default, cancellationToken)
                    .OnBoth(_ => Link.Close()).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<List<ResponseValue>>> ReadConfiguration(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    Result<List<ResponseValue>> configurationValues = await Link.WriteAsync(ReadConfigurationCommand.Default, cancellationToken)
                        .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] {0x17, 0x1C, 0x14, 0x00, 0x0D}), Timeout, "Read configuration timeout", cancellationToken).ToResult("Failed read configuration"))
                        .OnSuccess(response => GetResponseValues(response).ToResult("Failed to get parameters")).ConfigureAwait(false);

                    if (configurationValues.IsSuccess)
                        return configurationValues;

                    await TaskEx.Delay(1000, cancellationToken).ConfigureAwait(false);
                }

                return Result.Fail<List<ResponseValue>>("Failed read configuration");
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> StoreConfiguration(Dictionary<int, object> propertyEntries, IDeviceFeatures deviceFeatures, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                foreach (SetParametersCommand command in SetParametersCommand.Create(propertyEntries.Select(x => new SetParameter(x.Key, x.Value))))
                {
                    Result<int> result = await Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 13 }), Timeout, "Failed to get response", cancellationToken).ToResult("Failed to get response"))
                        .OnSuccess(response => ParseSetParameterResult(response))
                        .Ensure(paramCount => paramCount == command.ParameterCount, "SETPARAM_RESULT does not match").ConfigureAwait(false);

                    if (result.IsFailure)
                    {
                        return result;
                    }
                }

                int storeConfigurationTimeout = deviceFeatures.StoreConfigurationTimeouts().TryGetValue(Link.LinkType, out int savingTimeout) ? savingTimeout : Timeout;
                Result<int> storeConfigurationResult = await Link.WriteAsync(new StoreConfigurationCommand(), cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 13 }), storeConfigurationTimeout, "Timeout", cancellationToken).ToResult("Failed get response"))
                    .OnSuccess(response => GetStoreConfigurationValue(response))
                    .Ensure(value => value == 1, "Save command failed").ConfigureAwait(false);

                return storeConfigurationResult;
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<SimOperationInfo>> SimPinOperation(string port, SimPinOperationCode operationCode, string currentPin, string newPin, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                int timeout = operationCode == SimPinOperationCode.ToggleActiveSim ? 25000 : Timeout;
                SimPinOperationCommand command = new SimPinOperationCommand(operationCode, currentPin, newPin);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] {0x0D}), timeout, "Timeout", cancellationToken).ToResult("Failed set simpin"))
                    .OnSuccess(response => GetSimPinOperationInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> SetKeyword(string keyword, string keywordRepeat, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                SetKeywordCommand command = new SetKeywordCommand(keyword, keywordRepeat);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to set keyword"))
                    .OnSuccess(response => GetKeywordInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> EnterKeyword(string keyword, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                EnterKeywordCommand command = new EnterKeywordCommand(keyword);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed enter keyword"))
                    .OnSuccess(response => GetKeywordInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> GetKeywordStatus(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await GetKeywordStatusInternal(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> GetKeywordStatus(string target, bool disableLog, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (disableLog)
                {
                    Result<Response> result = await Link.OpenAsync(target, cancellationToken)
                        .OnSuccess(() => Link.WriteAsync(DisableLogCommand.Default, cancellationToken))
                        .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token), Timeout, "Log disable timeout", cancellationToken).ToResult("Not connected", Log)).ConfigureAwait(false);

                    if (result.IsFailure)
                    {
                        Link.Close();
                        return Result.Fail<KeywordInfo>("Failed to disable log");
                    }
                }

                Result<KeywordInfo> keywordInfo = await GetKeywordStatusInternal(cancellationToken).ConfigureAwait(false);

                if (disableLog)
                {
                    await Link.WriteAsync(EnableLogCommand.Default, cancellationToken)
                        .OnBoth(_ => Link.Close()).ConfigureAwait(false);
                }

                return keywordInfo;
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private Task<Result<KeywordInfo>> GetKeywordStatusInternal(CancellationToken cancellationToken) =>
            Link.WriteAsync(GetKeywordStatusCommand.Default, cancellationToken)
                .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to get keyword status"))
                .OnSuccess(response => GetKeywordInfo(response))
                .ToResult("Failed to get response");

        public async Task<Result<KeywordInfo>> RemoveKeyword(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Link.WriteAsync(RemoveKeywordCommand.Default, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to get keyword status"))
                    .OnSuccess(response => GetKeywordInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> ChangeKeyword(string oldKeyword, string newKeyword, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                ChangeKeywordCommand command = new ChangeKeywordCommand(oldKeyword, newKeyword);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to change keyword"))
                    .OnSuccess(response => GetKeywordInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<string>> GetUnlockCode(string target, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Result<Response> result = await Link.OpenAsync(target, cancellationToken)
                    .OnSuccess(() => Link.WriteAsync(DisableLogCommand.Default, cancellationToken))
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token), Timeout, "Log disable timeout", cancellationToken).ToResult("Not connected", Log)).ConfigureAwait(false);

                if (result.IsFailure)
                {
                    Link.Close();
                    return Result.Fail<string>("Failed to disable log");
                }

                GetKeywordUnlockCommand command = GetKeywordUnlockCommand.Default;
                Result<Response> unlockCode = await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to get unlock code")).ConfigureAwait(false);

                await Link.WriteAsync(EnableLogCommand.Default, cancellationToken)
                    .OnBoth(_ => Link.Close()).ConfigureAwait(false);

                if (unlockCode.IsFailure)
                {
                    return Result.Fail<string>(unlockCode.Error);
                }

                if (!unlockCode.Value.Text.StartsWith("<UNLCKCODE>"))
                {
                    return Result.Fail<string>("Invalid response");
                }

                return Result.Ok(unlockCode.Value.Text.Replace("<UNLCKCODE>:", string.Empty));
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<KeywordInfo>> UnlockDevice(string code, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                UnlockCommand command = new UnlockCommand(code);
                
                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed enter keyword"))
                    .OnSuccess(response => GetKeywordInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> ResetToDefault(CancellationToken cancellationToken)
        {

            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                ResetToDefaultCommand resetCommand = ResetToDefaultCommand.Default;
                StoreConfigurationCommand storeConfigurationCommand = new StoreConfigurationCommand();
                return await Link.WriteAsync(resetCommand, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed reset to default"))
                    .Ensure(response => string.Equals(response.Text, "<DEFAULT_CFG_END>\r", StringComparison.Ordinal), "Reset failed")
                    .OnSuccess(response => Link.WriteAsync(storeConfigurationCommand, cancellationToken))
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed get responce"))
                    .OnSuccess(response => GetStoreConfigurationValue(response))
                    .Ensure(value => value == 1, "Save command failed").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> ReadRecords(string imei, FileInfo fileInfo, CancellationToken cancellationToken, bool canDeleteRecords)
        {
            int timeoutOverride = 0;
            if (Link.LinkType == LinkType.SerialPort)
            {
                timeoutOverride = SerialPortReadRecordsTimeout;
            }
            if (Link.LinkType == LinkType.Bluetooth)
            {
                timeoutOverride = BlueToothReadRecordsTimeout;
            }
            Log.Debug("[Reading records] Start");
            RecordsFileWriter writer = null;
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                EventMessenger.Messenger.Instance.Send(new TransmissionEventArgs(TransmissionState.Initted));
                long totalRecordCount = 0;

                Result<AdvancedResponse> start = await _commandFactory.CreateCommand(CommandId.RecordsReadRequest, timeoutOverride)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))
                        .OnSuccess(res => AdvancedReadInternal(command, ResponseId.RecordsMetadata, cancellationToken))
                        .OnSuccess(res => { totalRecordCount = EndianBitConverter.ToInt64(res.Payload, 0); })).ConfigureAwait(false);

                if (start.IsFailure)
                {
                    Log.ErrorFormat("Failed to read records. Error: {0}", start.Error);
                    return Result.Fail(start.Error);
                }

                Log.DebugFormat("--> Total records available {0}", totalRecordCount);
                if (totalRecordCount == 0)
                    return Result.Fail("There are no records");

                EventMessenger.Messenger.Instance.Send(new TransmissionEventArgs(TransmissionState.Started, (int) totalRecordCount));
                byte[] imeiLength = EndianBitConverter.GetBytes((short)imei.Length);
                byte[] imeiBytes = Encoding.ASCII.GetBytes(imei);

                var payload = new byte[imeiLength.Length + imeiBytes.Length];

                Array.Copy(imeiLength, 0, payload, 0, imeiLength.Length);
                Array.Copy(imeiBytes, 0, payload, imeiLength.Length, imeiBytes.Length);

                writer = new RecordsFileWriter(fileInfo);
                writer.Write(payload);

                Result<AdvancedResponse> lastFailure;
                while (true)
                {
                    Maybe<AdvancedCommand> getRecordsCommand = _commandFactory.CreateCommand(CommandId.RecordsReadConfirm, timeoutOverride);
                    Result<AdvancedResponse> fetch = await Link.WriteAsync(getRecordsCommand.Value, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(getRecordsCommand.Value, new[] { getRecordsCommand.Value.ExpectedResponseId, ResponseId.RecordsCount }, cancellationToken)).ConfigureAwait(false);

                    while (true)
                    {
                        if (fetch.IsFailure)
                        {
                            Log.ErrorFormat("Failed to read records. Error: {0}", fetch.Error);
                            return Result.Fail(fetch.Error);
                        }

                        if (RecordsCountResponse.TryParse(fetch.Value, out short receivedCount, out short crc))
                        {
                            EventMessenger.Messenger.Instance.Send(new TransmissionEventArgs(TransmissionState.Working, receivedCount));

                            fetch = await AdvancedReadInternal(getRecordsCommand.Value, new[] { getRecordsCommand.Value.ExpectedResponseId, ResponseId.RecordsCount }, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            break;
                        }

                    }

                    if (!AckResponse.TryParse(fetch.Value, out int remaining) || remaining == 0)
                    {
                        return Result.Ok();
                    }

                    Result<AdvancedResponse> read = await AdvancedReadInternal(getRecordsCommand.Value, ResponseId.Records, cancellationToken).ConfigureAwait(false);

                    if (read.IsFailure)
                    {
                        Log.ErrorFormat("Failed to read records. Error: {0}", read.Error);
                        return Result.Fail(read.Error);
                    }

                    if(read.Value.PayloadLength == 0)
                    {
                        return Result.Ok();
                    }

                    int bytesWritten = writer.Write(read.Value.Payload);
                    EventMessenger.Messenger.Instance.Send(new TransmissionEventArgs(TransmissionState.ChunkWritten, bytesWritten));

                    if (canDeleteRecords)
                    {
                        Result<AdvancedResponse> confirm = await _commandFactory.CreateCommand(CommandId.RecordsDelete, timeoutOverride)
                            .ToTaskResult("Invalid command")
                            .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                                .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))).ConfigureAwait(false);
                        if (confirm.IsFailure)
                        {
                            lastFailure = confirm;
                            break;
                        }
                    }
                }

                Log.ErrorFormat("Failed to read records. Error: {0}", lastFailure.Error);
                return Result.Fail(lastFailure.Error);
            }
            finally
            {
                EventMessenger.Messenger.Instance.Send(new TransmissionEventArgs(TransmissionState.Finished));
                this._semaphore.Release();
                writer?.Save();
                Log.Debug("[Reading records] End");
            }
        }

        public Task<Result<List<ResponseValue>>> GetInternalDeviceStatus(CancellationToken cancellationToken)
        {
            return GetDeviceStatus(CommandId.GetStatusData, cancellationToken);
        }

        public Task<Result<List<ResponseValue>>> GetExtendedDeviceStatus(ExtendedStatusDataGroup extendedStatusDataGroup, CancellationToken cancellationToken)
        {
            return GetExtendedDeviceStatusGroup(CommandId.GetExtendedStatusData, extendedStatusDataGroup, cancellationToken);
        }

        public Task<Result<List<ResponseValue>>> GetIoDeviceStatus(CancellationToken cancellationToken)
        {
            return GetDeviceStatus(CommandId.RequestIoInfo, cancellationToken);
        }

        public Task<Result<List<ResponseValue>>> GetObdDeviceStatus(CancellationToken cancellationToken)
        {
            return GetDeviceStatus(CommandId.RequestObdInfo, cancellationToken);
        }

        public Task<Result<List<ResponseValue>>> GetLvcanDeviceStatus(CancellationToken cancellationToken)
        {
            return GetDeviceStatus(CommandId.RequestLvcanInfo, cancellationToken);
        }

        private async Task<Result<List<ResponseValue>>> GetDeviceStatus(CommandId commandId, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                Result<AdvancedCommand> command = _commandFactory.CreateCommand(commandId, 0).ToResult("Invalid command");

                if (command.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(command.Error);
                }

                Result<int> additionalResponsesCount = await Link.WriteAsync(command.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(command.Value, ResponseId.Ack, cancellationToken))
                    .OnSuccess(response => response.ToAdditionalResponsesCount(ResponseId.Ack)).ConfigureAwait(false);

                if (additionalResponsesCount.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(additionalResponsesCount.Error);
                }

                Log.DebugFormat("Expected packets: {0}", additionalResponsesCount.Value);

                List<ResponseValue> responseValues = new List<ResponseValue>();
                bool responseFailed = false;
                for (int i = 0; i < additionalResponsesCount.Value; i++)
                {
                    await AdvancedReadInternal(command.Value, cancellationToken)
                        .OnFailure(() => responseFailed = true)
                        .OnSuccess(response => Result.Ok(StatusDataResponse.GetValues(response, false)))
                        .OnSuccess(values => responseValues.AddRange(values)).ConfigureAwait(false);

                    if (responseFailed)
                    {
                        return Result.Fail<List<ResponseValue>>("Crc failed.");
                    }
                }

                return Result.Ok(responseValues);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<List<ResponseValue>>> GetExtendedDeviceStatusGroup(CommandId commandId, ExtendedStatusDataGroup extendedStatusDataGroup, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                byte[] payload = extendedStatusDataGroup.Value();
                Maybe<AdvancedCommand> command = _commandFactory.CreateCommand(commandId, payload, 0);

                if (command.HasNoValue)
                {
                    return Result.Fail<List<ResponseValue>>("Invalid command");
                }

                Result<int> additionalResponsesCount = await Link.WriteAsync(command.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(command.Value, ResponseId.Ack, cancellationToken))
                    .OnSuccess(response => response.ToAdditionalResponsesCount(ResponseId.Ack)).ConfigureAwait(false);

                if (additionalResponsesCount.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(additionalResponsesCount.Error);
                }

                Log.DebugFormat("Expected packets: {0}", additionalResponsesCount.Value);

                var responseValues = new List<ResponseValue>();
                var responseFailed = false;
                for (int i = 0; i < additionalResponsesCount.Value; i++)
                {
                    await AdvancedReadInternal(command.Value, cancellationToken)
                        .OnFailure(() => responseFailed = true)
                        .OnSuccess(response => Result.Ok(StatusDataResponse.GetValues(response, true)))
                        .OnSuccess(values => responseValues.AddRange(values)).ConfigureAwait(false);

                    if (responseFailed)
                    {
                        return Result.Fail<List<ResponseValue>>("Crc failed.");
                    }
                }
                
                return Result.Ok(responseValues);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<byte[]>> GetSenorsIds(SensorType sensorType, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                CommandId commandId = sensorType == SensorType.LLS ? CommandId.RequestLlsFuelIds : CommandId.RequestDallasTemperatureIds;
                Result<AdvancedResponse> result = await _commandFactory.CreateCommand(commandId ,0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken)))
                    .ConfigureAwait(false);

                return result.IsSuccess
                    ? Result.Ok(result.Value.Payload)
                    : Result.Fail<byte[]>(result.Error);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public Task<Result> FormatMicroSd(IDeviceFeatures deviceFeatures, CancellationToken cancellationToken)
        {
            if (deviceFeatures.FormatSdCardTimeouts().TryGetValue(Link.LinkType, out int savingTimeout))
            {
                return ExecuteAdvancedCommand(CommandId.FormatSdCard, cancellationToken, savingTimeout);
            }

            return ExecuteAdvancedCommand(CommandId.FormatSdCard, cancellationToken);
        }
        public Task<Result> ResetSentData(CancellationToken cancellationToken)
        {
            return ExecuteAdvancedCommand(CommandId.ResetSentDataCounters, cancellationToken);
        }

        public Task<Result> ResetReceivedData(CancellationToken cancellationToken)
        {
            return ExecuteAdvancedCommand(CommandId.ResetReceivedDataCounters, cancellationToken);
        }

        public Task<Result> ResetSentSms(CancellationToken cancellationToken)
        {
            return ExecuteAdvancedCommand(CommandId.ResetSentSmsCounters, cancellationToken);
        }

        public Task<Result> ResetReceivedSms(CancellationToken cancellationToken)
        {
            return ExecuteAdvancedCommand(CommandId.ResetReceivedSmsCounters, cancellationToken);
        }

        public async Task<Result> CheckTsmConnection(CancellationToken cancellationToken)
        {
            Result<byte[]> payload = await ExecuteAdvancedCommandGetPayload(CommandId.CheckTsmConnection, cancellationToken);
            if (payload.IsSuccess)
            {
                if (payload.Value.All(x => x.Equals(0x00)))
                {
                    return Result.Ok();
                }

                return Result.Fail("No TSM connected");
            }

            return Result.Fail(payload.Error);
        }

        private async Task<Result> ExecuteAdvancedCommand(CommandId commandId, byte[] payloadBytes, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                return await _commandFactory.CreateCommand(commandId, payloadBytes, 0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<AdvancedResponse>> ExecuteAdvancedCommandWithResponse(CommandId commandId, byte[] payloadBytes, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await _commandFactory.CreateCommand(commandId, payloadBytes, 0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result> ExecuteAdvancedCommandWithoutReading(CommandId commandId, byte[] payloadBytes, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                return await _commandFactory.CreateCommand(commandId, payloadBytes, 0)
                    .ToTaskResult("InvalidCommand")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result> ExecuteAdvancedCommand(CommandId commandId, CancellationToken cancellationToken, int timeoutOverride = 0)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                return await _commandFactory.CreateCommand(commandId, timeoutOverride)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<byte[]>> ExecuteAdvancedCommandGetPayload(CommandId commandId, CancellationToken cancellationToken, int timeoutOverride = 0)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                Result<AdvancedResponse> response = await _commandFactory.CreateCommand(commandId, timeoutOverride)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))).ConfigureAwait(false);

                if (response.IsSuccess)
                {
                    return Result.Ok(response.Value.Payload);
                }
                return Result.Fail<byte[]>(response.Error);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private Task<Result<AdvancedResponse>> AdvancedReadInternal(AdvancedCommand command, CancellationToken cancellationToken)
        {
            return AdvancedReadInternal(command, command.ExpectedResponseId, cancellationToken);
        }

        private Task<Result<AdvancedResponse>> AdvancedReadInternal(AdvancedCommand command, ResponseId expected, CancellationToken cancellationToken)
        {
            return AdvancedReadInternal(command, new[] { expected }, cancellationToken);
        }

        private Task<Result<AdvancedResponse>> AdvancedReadInternal(AdvancedCommand command, ResponseId[] expected, CancellationToken cancellationToken)
        {
            int timeout = command.TimeoutOverride > 0 ? command.TimeoutOverride : Timeout;
            string errorMessage = expected[0] == ResponseId.Ack ? "Failed to read records." : "Failed to get " + string.Join(",", expected);
            return ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(command.ProtocolId, command.RequestId, token), timeout, "Read timeout", cancellationToken)
                .ToResult(errorMessage)
                .OnSuccess(response => response.ToAdvancedResponse(expected))
                .OnSuccess(advancedResponse => advancedResponse.IsValid ? Result.Ok(advancedResponse) : Result.Fail<AdvancedResponse>("CRC"));
        }

        public async Task<Result<BluetoothControlInfo>> EnableDiscoverable(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtScan.EnableDiscoverable, "255");

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> StartScan(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtScan.StartScan);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> StopScan(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtScan.StopScan);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> GetScanState(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtScan.GetScanState);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> GetDiscoveredList(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtCtrl.GetDiscovered);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> GetPairedList(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtCtrl.GetPaired);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> StartPairing(string address, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtPair.StartPairingByAddress, address);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> GetPairingStatus(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtPair.GetPairingStatus);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> EnterPin(string pin, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtPair.EnterPin, pin);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> ClearAllPairedList(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtCtrl.ClearAllPaired);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<BluetoothControlInfo>> ClearPairedByAddress(string address, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                BluetoothControlCommand command = BluetoothControlCommand.Create(BtCtrl.ClearPairedByAddress, address);

                return await Link.WriteAsync(command, cancellationToken)
                    .OnSuccess(() => ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] { 0x0D }), Timeout, "Timeout", cancellationToken).ToResult("Failed to control bluetooth"))
                    .OnSuccess(response => GetBluetoothControlInfo(response))
                    .ToResult("Failed to get response").ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<List<ResponseValue>>> DiscoverBleDevices(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                Result<AdvancedCommand> command = _commandFactory.CreateCommand(CommandId.StartDiscoveringBleDevices, SerialPortReadRecordsTimeout).ToResult("Invalid command");

                if (command.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(command.Error);
                }

                Result<int> additionalResponsesCount = await Link.WriteAsync(command.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(command.Value, ResponseId.Ack, cancellationToken))
                    .OnSuccess(response => response.ToAdditionalResponsesCount(ResponseId.Ack)).ConfigureAwait(false);

                if (additionalResponsesCount.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(additionalResponsesCount.Error);
                }

                Log.DebugFormat("Expected packets: {0}", additionalResponsesCount.Value);

                var responseValues = new List<ResponseValue>();
                var responseFailed = false;
                for (var i = 0; i < additionalResponsesCount.Value; i++)
                {
                    await AdvancedReadInternal(command.Value, cancellationToken)
                        .OnFailure(() => responseFailed = true)
                        .OnSuccess(response => AdditionalBleDiscoveryInfoMessageResponse(response))
                        .OnSuccess(values => responseValues.AddRange(values)).ConfigureAwait(false);

                    if (responseFailed)
                    {
                        return Result.Fail<List<ResponseValue>>("Crc failed.");
                    }
                }
                
                return Result.Ok(responseValues);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<List<ResponseValue>>> GetBleServices(byte[] address, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                Result<AdvancedCommand> command = _commandFactory.CreateCommand(CommandId.GetBleAvailableServices, address, SerialPortReadRecordsTimeout).ToResult("Invalid command");

                if (command.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(command.Error);
                }

                Result<int> additionalResponsesCount = await Link.WriteAsync(command.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(command.Value, ResponseId.Ack, cancellationToken))
                    .OnSuccess(response => response.ToAdditionalResponsesCount(ResponseId.Ack)).ConfigureAwait(false);

                if (additionalResponsesCount.IsFailure)
                {
                    return Result.Fail<List<ResponseValue>>(additionalResponsesCount.Error);
                }

                Log.DebugFormat("Expected packets: {0}", additionalResponsesCount.Value);

                var responseValues = new List<ResponseValue>();
                var responseFailed = false;
                for (var i = 0; i < additionalResponsesCount.Value; i++)
                {
                    await AdvancedReadInternal(command.Value, cancellationToken)
                        .OnFailure(() => responseFailed = true)
                        .OnSuccess(response =>
                        {
                            var values = new BleServicesParser(response).GetValue();
                            responseValues.AddRange(values);
                        }).ConfigureAwait(false);

                    if (responseFailed)
                    {
                        return Result.Fail<List<ResponseValue>>("Crc failed.");
                    }
                }
                
                return Result.Ok(responseValues);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<StringBuilder>> CaptureLog(TimeSpan logCaptureTimeout, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            StringBuilder sb = new StringBuilder();
            try
            {
                await Link.WriteAsync(EnableLogCommand.Default, cancellationToken).ConfigureAwait(false);
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    cts.CancelAfter(logCaptureTimeout);
                    while (!cts.IsCancellationRequested)
                    {
                        Result<Response> result = await ResultTimeoutExtension.ExecuteWithTimeout(token => Link.ReadAsync(token, new byte[] {0x0D}), Timeout, "Timeout", cts.Token).ToResult("Got nothing").ConfigureAwait(false);
                        if (result.IsSuccess)
                            sb.Append(result.Value.Text);
                    }
                }
                await Link.WriteAsync(DisableLogCommand.Default).ConfigureAwait(false);
                return Result.Ok(sb);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> StartCaptureAcc(int accCaptureTime, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Result<AdvancedResponse> result = await _commandFactory.CreateCommand(CommandId.StartCapturingAccData, new byte[] {(byte) accCaptureTime}, 0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken)))
                    .ConfigureAwait(false);

                if (result.IsFailure)
                    return result;

                return new StartAccResponseParser(result.Value).GetValue();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public Task<Result> StopCaptureAcc(CancellationToken cancellationToken)
        {
            return ExecuteAdvancedCommand(CommandId.StopCapturingAccData, cancellationToken);
        }

        public async Task<Result<List<AccResult>>> UploadAccData(string imei, string logDir, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Result<AdvancedCommand> command = _commandFactory.CreateCommand(CommandId.UploadCapturedAccData, 0).ToResult("Invalid command");

                if (command.IsFailure)
                {
                    return Result.Fail<List<AccResult>>(command.Error);
                }

                Result<int> additionalResponses = await Link.WriteAsync(command.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(command.Value, ResponseId.Ack, cancellationToken))
                    .OnSuccess(response => response.ToAdditionalResponsesCount(ResponseId.Ack)).ConfigureAwait(false);

                if (additionalResponses.IsFailure)
                {
                    return Result.Fail<List<AccResult>>(additionalResponses.Error);
                }

                Log.DebugFormat("Expected packets: {0}", additionalResponses.Value);

                List<AdvancedResponse> responses = new List<AdvancedResponse>();
                bool responseFailed = false;
                for (int i = 0; i < additionalResponses.Value; i++)
                {
                    await AdvancedReadInternal(command.Value, cancellationToken)
                        .OnFailure(() => responseFailed = true)
                        .OnSuccess(response => responses.Add(response)).ConfigureAwait(false);

                    if (responseFailed)
                    {
                        return Result.Fail<List<AccResult>>("Crc failed.");
                    }
                }

                return new AccResultParser(responses).GetValue();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public Task<Result> ToggleOnDout(int id, CancellationToken cancellationToken)
        {
            byte[] payload = new byte[] {(byte) id, 1};
            return ExecuteAdvancedCommand(CommandId.Dout, payload, cancellationToken);
        }

        public Task<Result> ToggleOffDout(int id, CancellationToken cancellationToken)
        {
            byte[] payload = new byte[] { (byte)id, 0 };
            return ExecuteAdvancedCommand(CommandId.Dout, payload, cancellationToken);
        }

        public async Task<Result<FileDumpStructure>> GetDumpFilesStructure(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var fileManagement = new FileManagement(FileManagementCommand.DownloadFile, new FileManagementParameter[]
                {
                    new FileManagementParameter(FileManagementRequestParameter.Download, FileManagementParameterValue<byte>.Create((byte)FileManagementRequestParameterDownloadValue.CaptureDump))
                });

                Result<AdvancedCommand> downloadCaptureCommand = _commandFactory.CreateCommand(CommandId.FileManagement, fileManagement.ToBytes(), 0).ToResult("Invalid command");

                if (downloadCaptureCommand.IsFailure)
                {
                    return Result.Fail<FileDumpStructure>(downloadCaptureCommand.Error);
                }
                
                Result<List<AdvancedResponse>> additionalResponses = await GetAdditionalResponses(downloadCaptureCommand.Value, ResponseId.Ack, cancellationToken).ConfigureAwait(false);
                if (additionalResponses.IsFailure)
                {
                    return Result.Fail<FileDumpStructure>(additionalResponses.Error);
                }

                return new CaptureDumpParser(additionalResponses.Value).GetValue();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<List<CertificateInDeviceInfo>>> ListExistingCertificateFiles(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            var certificateTypesToScan = new FileManagementRequestParameterDownloadValue[]
            {
                FileManagementRequestParameterDownloadValue.RootCertificate,
                FileManagementRequestParameterDownloadValue.DeviceCertificate,
                FileManagementRequestParameterDownloadValue.DevicePrivateKey
            };

            try
            {
                var existingCertificateFilesInDevice = new List<CertificateInDeviceInfo>();
                foreach (var certificateFileType in certificateTypesToScan)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return Result.Fail<List<CertificateInDeviceInfo>>("Operation was cancelled");
                    }

                    var fileManagement =
                        await CertificatesUtils.GenerateDownloadRequestParameters(certificateFileType).ConfigureAwait(false);

                    var downloadCommand =
                        _commandFactory.CreateCommand(CommandId.FileManagement, fileManagement.ToBytes(), 0)
                            .ToResult("Invalid command");
                    

                    if (downloadCommand.IsFailure)
                    {
                        return Result.Fail<List<CertificateInDeviceInfo>>(downloadCommand.Error);
                    }

                    var certificateFilePath = await Link.WriteAsync(downloadCommand.Value, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(downloadCommand.Value, ResponseId.DownloadItem, cancellationToken))
                        .OnSuccess(response => new CertificateExistanceInDeviceParser(response).GetValue()).ConfigureAwait(false);

                    if (certificateFilePath.IsFailure)
                    {
                        return Result.Fail<List<CertificateInDeviceInfo>>(certificateFilePath.Error);
                    }

                    string certificateFilePathValue = certificateFilePath.Value;
                    if (!string.IsNullOrEmpty(certificateFilePathValue))
                    {
                        existingCertificateFilesInDevice.Add(new CertificateInDeviceInfo(certificateFilePathValue, certificateFileType));
                    }
                }

                return Result.Ok(existingCertificateFilesInDevice);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<FileUploadInfo>> NotifyDeviceWithUploading(string filePath, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
        
            try
            {
                Result<CommandParametersInfo> parametersForUpload = await CertificatesUtils
                    .GenerateUploadNotificationParameters(filePath, cancellationToken).ConfigureAwait(false);

                if (parametersForUpload.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(parametersForUpload.Error);
                }

                CommandParametersInfo commandParametersInfoValue = parametersForUpload.Value;
                Result<AdvancedCommand> uploadNotificationCommand = _commandFactory.CreateCommand(CommandId.FileManagement, commandParametersInfoValue.CommandParameters.ToBytes(), 0)
                    .ToResult("Invalid command");

                if (uploadNotificationCommand.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(uploadNotificationCommand.Error);
                }
        
                Log.Info("Parsing device ACK to certificate file uploading");
                Result<byte> ackValue = await Link.WriteAsync(uploadNotificationCommand.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(uploadNotificationCommand.Value, ResponseId.DownloadItem, cancellationToken))
                    .OnSuccess(response => new UploadParser(response).GetValue()).ConfigureAwait(false);
        
                if (ackValue.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(ackValue.Error);
                }
        
                Log.Info("ACK was successfully parsed");
                return Result.Ok(new FileUploadInfo(commandParametersInfoValue.ExpectedDataPackets, commandParametersInfoValue.PayloadChunkSize, ackValue.Value));
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<FileUploadInfo>> NotifyDeviceWithUploadingFile(string filePath, string filePathInDevice, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
        
            try
            {
                Result<CommandParametersInfo> parametersForUpload = await UploadFileUtils
                    .GenerateUploadNotificationParameters(filePath, filePathInDevice, cancellationToken).ConfigureAwait(false);

                if (parametersForUpload.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(parametersForUpload.Error);
                }

                CommandParametersInfo commandParametersInfoValue = parametersForUpload.Value;
                Result<AdvancedCommand> uploadNotificationCommand = _commandFactory.CreateCommand(CommandId.FileManagement, commandParametersInfoValue.CommandParameters.ToBytes(), 0)
                    .ToResult("Invalid command");

                if (uploadNotificationCommand.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(uploadNotificationCommand.Error);
                }
        
                Log.Info("Parsing device ACK to file uploading");
                Result<byte> ackValue = await Link.WriteAsync(uploadNotificationCommand.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(uploadNotificationCommand.Value, ResponseId.DownloadItem, cancellationToken))
                    .OnSuccess(response => new UploadParser(response).GetValue()).ConfigureAwait(false);
        
                if (ackValue.IsFailure)
                {
                    return Result.Fail<FileUploadInfo>(ackValue.Error);
                }
        
                Log.Info("ACK was successfully parsed");
                return Result.Ok(new FileUploadInfo(commandParametersInfoValue.ExpectedDataPackets, commandParametersInfoValue.PayloadChunkSize, ackValue.Value));
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<DeviceFileInfo>> RequestFileInfo(string filePath, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
        
            try
            {
                var requestFileInfo = new FileManagement(FileManagementCommand.FileInfo, new FileManagementParameter[]
                {
                    new FileManagementParameter(FileManagementRequestParameter.RequestingPath, FileManagementParameterValue<string>.Create(filePath))
                });
                Result<AdvancedCommand> requestFileInfoCommand = _commandFactory.CreateCommand(CommandId.FileManagement, requestFileInfo.ToBytes(), 0)
                    .ToResult("Invalid command");

                if (requestFileInfoCommand.IsFailure)
                {
                    return Result.Fail<DeviceFileInfo>(requestFileInfoCommand.Error);
                }

                Log.Info("Parsing device ACK to file uploading");
                Result<DeviceFileInfo> deviceFileInfo = await Link.WriteAsync(requestFileInfoCommand.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(requestFileInfoCommand.Value, ResponseId.DownloadItem, cancellationToken))
                    .OnSuccess(response => new FileInfoParser(response).GetValue()).ConfigureAwait(false);
        
                if (deviceFileInfo.IsFailure)
                {
                    return Result.Fail<DeviceFileInfo>(deviceFileInfo.Error);
                }
        
                return Result.Ok(deviceFileInfo.Value);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<List<ushort>>> GetLvCanProgramNumbers(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                Maybe<AdvancedCommand> commandResult = _commandFactory.CreateCommand(CommandId.RequestLvCanProgramNumbers, 0);
                if (commandResult.HasNoValue)
                {
                    return Result.Fail<List<ushort>>("Error creating RequestLvCanProgramNumbers command.");
                }
                var command = commandResult.Value;

                var timeoutSeconds = 60;
                Result<List<ushort>> result = await ResultTimeoutExtension.ExecuteWithTimeout(async task =>
                {
                    while (!task.IsCancellationRequested)
                    {
                        await Link.WriteAsync(command, cancellationToken);
                    
                        var payloadResult = await AdvancedReadInternal(command, ResponseId.RequestLvCanProgramNumbersInfoMessage, cancellationToken);
                        if (payloadResult.IsFailure)
                        {
                            return Result.Fail<List<ushort>>(payloadResult.Error);
                        }
                        
                        var payload = ProgramNumberResponseParser.GetValue(payloadResult.Value);
                        switch (payload.Value.State)
                        {
                            case ProgramNumberState.InvalidResponse:
                                return Result.Fail<List<ushort>>("Invalid response");
                            case ProgramNumberState.CanBusNotConnected:
                                return Result.Fail<List<ushort>>("CAN bus not connected");
                            case ProgramNumberState.Timeout:
                                return Result.Fail<List<ushort>>("Timeout");
                            case ProgramNumberState.Complete:
                                return Result.Ok(payload.Value.Numbers);
                        }

                        await Task.Delay(2000, cancellationToken);
                    }
                    return Result.Fail<List<ushort>>("Task timeout");
                }, timeoutSeconds * 1000, "Task timeout", cancellationToken);

                return result.IsFailure ? Result.Fail<List<ushort>>(result.Error) : Result.Ok(result.Value);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> ExecuteLockCommand(TstLock tstLock, CommandId commandId, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                byte[] payload = null;
                if (commandId == CommandId.ConnectToLock)
                {
                    var number = new[] { (byte)tstLock.Number };
                    var type = new[] { (byte)tstLock.SelectedType.GetValue() };
                    var macAddress = Encoding.ASCII.GetBytes(tstLock.MacAddress.GetValue().ToString());
                    payload = number.Concat(type).Concat(macAddress).ToArray();
                }
                

                if (commandId == CommandId.UpdateLockStatus || commandId == CommandId.UnlockLock)
                {
                    payload = new[] {(byte) tstLock.Number};
                }
                
                if (commandId == CommandId.LockPasswordChange)
                {
                    var number = new[] { (byte)tstLock.Number };
                    var oldPassword = Encoding.ASCII.GetBytes(tstLock.PasswordModel.CurrentPassword);
                    var newPassword = Encoding.ASCII.GetBytes(tstLock.PasswordModel.NewPassword);
                    payload = number.Concat(oldPassword).Concat(newPassword).ToArray();
                }

                Result<int> confirmation = await _commandFactory.CreateCommand(commandId, payload, 0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, cancellationToken))
                        .OnSuccess(response => TstLockCommandsResponseParser.GetValue(response)))
                    .ConfigureAwait(false);

                if (confirmation.IsFailure)
                {
                    Log.Error(confirmation.Error);
                }
                
                return confirmation;
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result> HandleFileDataSending(byte[] fileBytes, FileUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            var offset = 0;
            int packetsBeforeAck = uploadInfo.NumberOfPacketsBeforeAck;

            for (int packetNumber = 1; packetNumber <= uploadInfo.ExpectedDataPackets; packetNumber++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return Result.Fail("File uploading was cancelled");
                }
                
                int currentPackageNumber = IPAddress.HostToNetworkOrder(packetNumber);

                EventMessenger.Messenger.Instance.Send(new CertificateUploadingChunkEventArgs(packetNumber, (int)uploadInfo.ExpectedDataPackets));
                if(packetNumber != uploadInfo.ExpectedDataPackets && packetNumber != packetsBeforeAck)
                {
                    var bytesToTake = DetermineBytesToTake(fileBytes.Length, offset, uploadInfo.PayloadChunkSize);
                    Result<FileDataAckNackInfo> packetSendingResult = await SendPacketToDevice(currentPackageNumber, fileBytes.Skip(offset).Take(bytesToTake).ToArray(), cancellationToken).ConfigureAwait(false);
                    if (packetSendingResult.IsFailure)
                    {
                        return Result.Fail(packetSendingResult.Error);
                    }
                } 
                else
                {
                    
                    var handlingResult = await HandleUploadingAck(fileBytes, uploadInfo, currentPackageNumber, offset, cancellationToken).ConfigureAwait(false);

                    if (handlingResult.IsFailure)
                    {
                        return handlingResult;
                    }
                }

                if (packetNumber == packetsBeforeAck)
                {
                    packetsBeforeAck += uploadInfo.NumberOfPacketsBeforeAck;
                }
                
                
                offset += uploadInfo.PayloadChunkSize;
            }

            return Result.Ok();
        }

        private static int DetermineBytesToTake(int dataLength, int currentOffset, int chunkSize)
        {
            int remainsToSend = dataLength - currentOffset;
            if (remainsToSend <= chunkSize)
            {
                return remainsToSend;
            }
            return chunkSize;
        }

        private async Task<Result> HandleUploadingAck(byte[] fileBytes, FileUploadInfo uploadInfo, int packetNumber, int offset, CancellationToken cancellationToken)
        {
            Log.Info("Handling uploading ACK from device");

            var bytesToTake = DetermineBytesToTake(fileBytes.Length, offset, uploadInfo.PayloadChunkSize);
            byte[] payload = new byte[bytesToTake];
            Array.Copy(fileBytes, offset, payload, 0, bytesToTake);
            Result<FileDataAckNackInfo> packetSendingResult = await SendPacketToDevice(packetNumber, payload, cancellationToken, true).ConfigureAwait(false);
            if (packetSendingResult.IsFailure)
            {
                return Result.Fail(packetSendingResult.Error);
            }
            
            var ackNackInfo = packetSendingResult.Value;
            switch (ackNackInfo.ReturnCode)
            {
                case 0x00: //OK
                    return Result.Ok();
                case 0x01: //SUCCESS
                    return Result.Ok();
                case 0x02: //CHUNK_RERQ
                    var resendResult = await ResendRequestedPacket(fileBytes, uploadInfo.PayloadChunkSize, ackNackInfo.PacketNumberToResend,  cancellationToken).ConfigureAwait(false);
                    return resendResult.IsSuccess ? Result.Ok() : Result.Fail(resendResult.Error);
                case 0x03: //DATA_ERROR
                    return Result.Fail("Device returned DATA_ERROR as file data ACK/NACK. Uploading is finished, however, unsuccessfully");
                default:
                    return Result.Fail($"Device returned unexpected code as file data ACK/NACK. Code number: { ackNackInfo.ReturnCode}");
            }
        }
        
        private async Task<Result<FileDataAckNackInfo>> SendPacketToDevice(int currentPacket, byte[] data, CancellationToken cancellationToken, bool expectingAck = false)
        {
            byte[] currentPackageBytes = BitConverter.GetBytes(currentPacket);
            byte[] packetData = new byte[currentPackageBytes.Length + data.Length];
            Buffer.BlockCopy(currentPackageBytes, 0, packetData, 0, currentPackageBytes.Length);
            Buffer.BlockCopy(data, 0, packetData, currentPackageBytes.Length, data.Length);


            if (expectingAck)
            {
                return await ExecuteAdvancedCommandWithResponse(CommandId.FileDataPacket, packetData, cancellationToken)
                    .OnSuccess(advancedResponse => new FileDataAckNackPacketParser(advancedResponse).GetValue()).ConfigureAwait(false);
            }
            
            var result = await ExecuteAdvancedCommandWithoutReading(CommandId.FileDataPacket, packetData, cancellationToken).ConfigureAwait(false);
            return result.IsSuccess ? Result.Ok(new FileDataAckNackInfo(0,0)) : Result.Fail<FileDataAckNackInfo>(result.Error);

        }

        private Task<Result<FileDataAckNackInfo>> ResendRequestedPacket(byte[] fileBytes, int chunkSize, int packetId, CancellationToken cancellationToken)
        {
            Log.Info($"Resending packet number {packetId}");

            var offset = chunkSize * (packetId - 1);
            var bytesToTake = DetermineBytesToTake(fileBytes.Length, offset, chunkSize);
            byte[] payload = new byte[bytesToTake];
            Array.Copy(fileBytes, offset, payload, 0, bytesToTake);
            return SendPacketToDevice(IPAddress.HostToNetworkOrder(packetId), payload, cancellationToken);
        }
        
        public async Task<Result<DownloadItem>> DownloadFileFromPath(string filePath, CancellationToken cancellationToken, bool shouldReceiveAdditionalResponses = false)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            var fileManagement = new FileManagement(FileManagementCommand.DownloadFile, new FileManagementParameter[]
            {
                new FileManagementParameter(FileManagementRequestParameter.RequestingPath, FileManagementParameterValue<string>.Create(filePath))
            });

            try
            {
                Result<AdvancedCommand> downloadCommandResult = _commandFactory.CreateCommand(CommandId.FileManagement, fileManagement.ToBytes(), 240*1000).ToResult("Invalid command");
                if (downloadCommandResult.IsFailure)
                {
                    return Result.Fail<DownloadItem>(downloadCommandResult.Error);
                }
                var downloadCommand = downloadCommandResult.Value;

                Result<DownloadItem> downloadItemResult = await GetDownloadItem(downloadCommand, cancellationToken, shouldReceiveAdditionalResponses).ConfigureAwait(false);
                if (downloadItemResult.IsFailure)
                {
                    return Result.Fail<DownloadItem>(downloadItemResult.Error);
                }
                var downloadItem = downloadItemResult.Value;

                Log.Info($"Waiting for { downloadItem.ExpectedChunkCount } chunks");

                for (int i = 0; i < downloadItem.ExpectedChunkCount; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return Result.Fail<DownloadItem>("Capture dump canceled");
                    }
                    EventMessenger.Messenger.Instance.Send(new CaptureChunkEventArgs(i + 1, (int)downloadItem.ExpectedChunkCount));
                    Log.DebugFormat("Reading chunk: {0}", i);

                    Result<DownloadChunk> downloadResult =
                        await AdvancedReadInternal(downloadCommand, ResponseId.DownloadItemItemChunk, cancellationToken)
                            .OnSuccess(response => new FileDownloadChunkParser(response).GetValue())
                            .ConfigureAwait(false);

                    if (downloadResult.IsFailure)
                    {
                        return Result.Fail<DownloadItem>(downloadResult.Error);
                    }
                    downloadItem.AddChunk(downloadResult.Value);
                }

                return Result.Ok(downloadItem);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<DownloadItem>> GetDownloadItem(AdvancedCommand downloadCommand, CancellationToken cancellationToken, bool shouldReceiveAdditionalResponses)
        {
            if (!shouldReceiveAdditionalResponses)
            {
                return await Link.WriteAsync(downloadCommand, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(downloadCommand, ResponseId.DownloadItem, cancellationToken))
                    .OnSuccess(response => new FileDownloadAckParser(response).GetValue())
                    .ConfigureAwait(false);
            }

            return await GetAdditionalResponses(downloadCommand, ResponseId.FileManagementRequestResponse, cancellationToken)
                .OnSuccess(responses =>
                {
                    if (responses == null || responses.Count != 1)
                    {
                        return Result.Fail<DownloadItem>("Additional responses to download command are either null or there are more of those than exepcted");
                    }

                    return new FileDownloadAckParser(responses[0]).GetValue();
                })
                .ConfigureAwait(false);
        }

        public async Task<Result> SendDownloadCompletedAck(bool isSuccess, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await _commandFactory.CreateCommand(CommandId.FileDownloadRequest, new byte[] { isSuccess ? (byte)0 : (byte)0x3 }, 0)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }


        }

        public async Task<Result> DeleteFilesFromDevice(string path, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var fileManagement = new FileManagement(FileManagementCommand.RemoveFile, new FileManagementParameter[]
                {
                    new FileManagementParameter(FileManagementRequestParameter.RequestingPath, FileManagementParameterValue<string>.Create(path))
                });
                Result<AdvancedCommand> deleteCommand = _commandFactory.CreateCommand(CommandId.FileManagement, fileManagement.ToBytes(), 0)
                    .ToResult("InvalidCommand");

                if (deleteCommand.IsFailure)
                {
                    return deleteCommand;
                }

                Log.Info("Parsing ACK to delete request");
                Result deleteCommandResult = await Link.WriteAsync(deleteCommand.Value, cancellationToken)
                    .OnSuccess(() => AdvancedReadInternal(deleteCommand.Value, ResponseId.DownloadItem, cancellationToken))
                    .OnSuccess(response => new FileDeleteAckParser(response).GetValue()).ConfigureAwait(false);
                
                if (deleteCommandResult.IsFailure)
                {
                    return deleteCommandResult;
                }
                
                return Result.Ok();
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<DownloadChunk>> CaptureDump(int missingChunk, CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Log.DebugFormat("Repeating chunk: {0}", missingChunk);

                byte[] payload = new byte[5];
                payload[0] = 0x02;
                Buffer.BlockCopy(EndianBitConverter.GetBytes(missingChunk), 0, payload, 1, 4);

                return await _commandFactory.CreateCommand(CommandId.FileDownloadRequest, payload, SerialPortReadRecordsTimeout)
                    .ToTaskResult("Invalid command")
                    .OnSuccess(command => Link.WriteAsync(command, cancellationToken)
                        .OnSuccess(() => AdvancedReadInternal(command, ResponseId.DownloadItemItemChunk, cancellationToken)
                            .OnSuccess(response => new FileDownloadChunkParser(response).GetValue()))).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        private async Task<Result<List<AdvancedResponse>>> GetAdditionalResponses(AdvancedCommand command, ResponseId expectedResponseId, CancellationToken cancellationToken)
        {
            Result<int> countResult = await Link.WriteAsync(command, cancellationToken)
                .OnSuccess(() => AdvancedReadInternal(command, expectedResponseId, cancellationToken))
                .OnSuccess(x => x.ToAdditionalResponsesCount(expectedResponseId)).ConfigureAwait(false);

            if (countResult.IsFailure)
            {
                return Result.Fail<List<AdvancedResponse>>(countResult.Error);
            }

            int count = countResult.Value;
            var responses = new List<AdvancedResponse>(count);
            Log.DebugFormat("Expected packets: {0}", count);
            for (int i = 0; i < count; i++)
            {
                Result<AdvancedResponse> response = await AdvancedReadInternal(command, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccess)
                {
                    responses.Add(response.Value);
                }
                else
                {
                    return Result.Fail<List<AdvancedResponse>>(response.Error);
                }
            }
            return Result.Ok(responses);
        }

        public void UpdateProtocolVersion(Version protocolVersion)
        {
            _commandFactory.UpdateProtocolVersion(protocolVersion);
        }

        public void UpdateStatusProtocolFeatures(StatusProtocolFeatures statusProtocolFeatures)
        {
            _commandFactory.UpdateStatusProtocolFeatures(statusProtocolFeatures);
        }
        private static Maybe<BluetoothControlInfo> GetBluetoothControlInfo(Response response)
        {
            return response.ToResult()
                .OnSuccess(responseDefault => BluetoothControlResponse.GetResponseValues(responseDefault));
        }

        private static Maybe<SimOperationInfo> GetSimPinOperationInfo(Response response)
        {
            return response.ToResult()
                .OnSuccess(responseDefault => SimOperationResponse.GetResponseValues(responseDefault));
        }

        private static Maybe<KeywordInfo> GetKeywordInfo(Response response)
        {
            return response.ToResult()
                .OnSuccess(responseDefault => KeywordResponse.GetResponseValues(responseDefault));
        }

        private static Result<int> GetStoreConfigurationValue(Response response)
        {
            var storeConfigurationValues = StoreConfigurationResponse.GetResponseValues(response);

            if (storeConfigurationValues.HasNoValue)
            {
                return Result.Fail<int>("Conversion failed");
            }

            var storeConfigurationValuesValue = storeConfigurationValues.Value;
            if (storeConfigurationValuesValue == null || storeConfigurationValuesValue.Count == 0)
            {
                return Result.Fail<int>("No response");
            }

            var stringValue = storeConfigurationValuesValue[0].Value?.ToString();
            if (stringValue == null || !int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return Result.Fail<int>("No response");
            }

            return Result.Ok(result);
        }

        private static Maybe<DeviceInfo> GetDeviceInfo(Response response)
        {
            return response.ToResult()
                .OnSuccess(responseDefault => InfoResponse.GetResponseValues(responseDefault));
        }

        private static Maybe<List<ResponseValue>> GetResponseValues(Response response)
        {
            return response.ToResult()
                .Ensure(responseDefault => responseDefault != null, "Corrupted response")
                .OnSuccess(ReadConfigurationResponse.GetResponseValues);
        }
        
        private static Result<int> ParseSetParameterResult(Response response)
        {
            return response.ToResult()
                .OnSuccess(responseDefault => SetParametersResponse.GetResponseValues(responseDefault))
                .OnSuccess(responsevalues => responsevalues.FirstOrDefault().Value)
                .OnSuccess(value => int.Parse(value.ToString()));
        }

        private static Result<List<ResponseValue>> AdditionalBleDiscoveryInfoMessageResponse(AdvancedResponse response)
        {
            return Result.Ok(BleDiscoverResponse.GetValues(response));
        }

        public async Task<Result> Reboot(CancellationToken cancellationToken)
        {
            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                RebootCommand command = RebootCommand.Default;

                return await Link.WriteAsync(command, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this._semaphore.Release();
            }
        }

        public async Task<Result<ICollection<ulong>>> GetLogInIds(CancellationToken cancellationToken)
        {
            Maybe<AdvancedCommand> commandResult = _commandFactory.CreateCommand(CommandId.RequestLoginListIds, 0);
            if (commandResult.HasNoValue)
            {
                return Result.Fail<ICollection<ulong>>("Error creating RequestLoginListIds command.");
            }
            var command = commandResult.Value;
            await Link.WriteAsync(command, cancellationToken);
            
            var payloadResult = await AdvancedReadInternal(command, ResponseId.LoginListContinuity, cancellationToken);
            if (payloadResult.IsFailure)
            {
                return Result.Fail<ICollection<ulong>>("Error creating RequestLoginListIds command.");
            }

            var payload = payloadResult.Value;

            return LogInListResponseHandler.HandleResponse(payload);
        }
    }
}
