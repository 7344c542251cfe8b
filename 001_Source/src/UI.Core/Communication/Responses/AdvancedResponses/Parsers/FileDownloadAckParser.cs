/*
 * Three parsers for file-management responses, each reading a payload of tagged parameters (a
 * 2-byte id, a 1-byte size, then the value) and returning a Result. FileDownloadAckParser turns a
 * download acknowledgement into a DownloadItem that later gathers chunks. CaptureDumpParser reads
 * a folder name and its file names from a single response. CertificateExistanceInDeviceParser
 * returns the name of a file found on the device, or an empty string when it is absent. In each,
 * the first id or value that does not match ends parsing with a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalterex.Functional;
using UI.Core.Communication.Models.FileManagement;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    /// <summary>
    /// Expected payload offsets: 0-1 id 1, 3 answer type 2; 4-5 id 2, 7 return code; 8-9 id 4,
    /// 11-14 packet count; 15-16 id 5, 18-19 packet size; 20-21 id 6, 23-24 CRC; 25-26 id 7, 28-31
    /// file size. The size bytes at 2, 6, 10, 17, 22 and 27 are skipped, and at least 32 bytes are
    /// read.
    /// </summary>
    public sealed class FileDownloadAckParser
    {
        private readonly AdvancedResponse _response;

        public FileDownloadAckParser(AdvancedResponse response)
        {
            _response = response;
        }

        public Result<DownloadItem> GetValue()
        {
            if (_response == null || !_response.IsValid)
            {
                return Result.Fail<DownloadItem>("Invalid response");
            }

            // All three converters come from the shared default factory, so byte order follows
            // theirs.
            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();
            ByteToValueConverterFactory.Converter uint16Converter = ByteToValueConverterFactory.Default.Get<UInt16>();
            ByteToValueConverterFactory.Converter uint32Converter = ByteToValueConverterFactory.Default.Get<UInt32>();


            byte[] answerParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, 0, answerParameterBytes, 0, 2);

            // The answer type parameter must come first, with id 1.
            if ((Int16)int16Converter.Convert(answerParameterBytes) != 1)
            {
                return Result.Fail<DownloadItem>("Invalid response");
            }

            // Offset 3 holds the answer type value, which must be 2 here.
            if (_response.Payload[3] != 2)
            {
                return Result.Fail<DownloadItem>("Invalid response");
            }

            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, 4, returnCodeParameterBytes, 0, 2);

            Int16 returnCodeParam = (Int16)int16Converter.Convert(returnCodeParameterBytes);
            // The second parameter must be the return code, with id 2.
            if (returnCodeParam != 2)
            {
                return Result.Fail<DownloadItem>("Invalid response");
            }

            // Offset 7 holds the return code value: 0 continues parsing, 1, 3, 4 and 5 map to
            // fixed messages, and any other value gives a generic failure.
            switch (_response.Payload[7])
            {
                case 1:
                    return Result.Fail<DownloadItem>("General error");
                case 3:
                    return Result.Fail<DownloadItem>("File was not found");
                case 4:
                    return Result.Fail<DownloadItem>("Wrong download path was specified");
                case 5:
                    return Result.Fail<DownloadItem>("One or more incorrect parameters were passed");
                default:
                    if (_response.Payload[7] != 0)
                    {
                        return Result.Fail<DownloadItem>($"Unexpected return code was received. Code ID - {returnCodeParam}, command ID - 0x0029");
                    }

                    byte[] numberOfPacketsParameterBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 8, numberOfPacketsParameterBytes, 0, 2);

                    // Id 4 marks the number of packets; its 32-bit value starts at offset 11,
                    // after the size byte at 10.
                    if ((Int16)int16Converter.Convert(numberOfPacketsParameterBytes) != 4)
                    {
                        return Result.Fail<DownloadItem>("Invalid response");

                    }

                    byte[] numberOfPacketsParamaterValueBytes = new byte[4];
                    Buffer.BlockCopy(_response.Payload, 11, numberOfPacketsParamaterValueBytes, 0, 4);

                    UInt32 numberOfPacketsToExpect = (UInt32)uint32Converter.Convert(numberOfPacketsParamaterValueBytes);

                    byte[] packetSizeParameterBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 15, packetSizeParameterBytes, 0, 2);

                    // Id 5 marks the packet size, a 16-bit value at offsets 18-19.
                    if ((Int16)int16Converter.Convert(packetSizeParameterBytes) != 5)
                    {
                        return Result.Fail<DownloadItem>("Invalid response");
                    }

                    byte[] packetSizeParameterValueBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 18, packetSizeParameterValueBytes, 0, 2);

                    UInt16 packetSize = (UInt16)uint16Converter.Convert(packetSizeParameterValueBytes);

                    byte[] crcParameterBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 20, crcParameterBytes, 0, 2);

                    // Id 6 marks the CRC, which is kept as raw bytes from offsets 23-24 and
                    // decoded later by DownloadItem.Crc.
                    if ((Int16)int16Converter.Convert(crcParameterBytes) != 6)
                    {
                        return Result.Fail<DownloadItem>("Invalid response");

                    }

                    byte[] crcParameterValueBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 23, crcParameterValueBytes, 0, 2);

                    byte[] fileSizeParameterBytes = new byte[2];
                    Buffer.BlockCopy(_response.Payload, 25, fileSizeParameterBytes, 0, 2);

                    // Id 7 marks the file size, a 32-bit value at offsets 28-31.
                    if ((Int16)int16Converter.Convert(fileSizeParameterBytes) != 7)
                    {
                        return Result.Fail<DownloadItem>("Invalid response");

                    }

                    byte[] fileSizeParameterValueBytes = new byte[4];
                    Buffer.BlockCopy(_response.Payload, 28, fileSizeParameterValueBytes, 0, 4);

                    UInt32 fileSizeValue = (UInt32)uint32Converter.Convert(fileSizeParameterValueBytes);

                    // These values seed a DownloadItem; its HaveAllChunks compares the chunks
                    // added later against numberOfPacketsToExpect, and IsValid compares the
                    // assembled length against fileSizeValue.
                    return Result.Ok(new DownloadItem(numberOfPacketsToExpect, packetSize, fileSizeValue, crcParameterValueBytes));
            }
        }

    }

    /// <summary>
    /// Reads a folder listing from exactly one response. The folder part sits at fixed offsets, the
    /// file names follow as repeated id 9 entries until PayloadLength is reached, and the number of
    /// names must equal the announced count.
    /// </summary>
    internal sealed class CaptureDumpParser
    {
        private readonly List<AdvancedResponse> _responses;

        public CaptureDumpParser(List<AdvancedResponse> responses)
        {
            _responses = responses;
        }

        public Result<FileDumpStructure> GetValue()
        {
            // A null list, an empty list or more than one response all fail.
            if (_responses == null || _responses.Count != 1)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }
            AdvancedResponse response = _responses.First();

            if (!response.IsValid)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }

            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();
            ByteToValueConverterFactory.Converter stringConverter = ByteToValueConverterFactory.Default.Get<string>();

            int index = 0;

            byte[] answerParameterBytes = new byte[2];
            Buffer.BlockCopy(response.Payload, 0, answerParameterBytes, 0, 2);

            if ((Int16)int16Converter.Convert(answerParameterBytes) != 1)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }
            // Offset 3 holds the answer type value, which must be 2.
            if (response.Payload[3] != 2)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }
            // index tracks the read position, although the first fields use literal offsets; after
            // the two leading parameters it is 8.
            index += 4;

            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(response.Payload, 4, returnCodeParameterBytes, 0, 2);

            if ((Int16)int16Converter.Convert(returnCodeParameterBytes) != 2)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }
            // Offset 7 holds the return code, and only 0 is accepted.
            if (response.Payload[7] != 0)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }
            index += 4;

            byte[] folderNameParameterBytes = new byte[2];
            Buffer.BlockCopy(response.Payload, 8, folderNameParameterBytes, 0, 2);

            // Id 11 marks the folder name; offset 10 is skipped, offset 11 is the name length, and
            // the name starts at offset 12.
            if ((Int16)int16Converter.Convert(folderNameParameterBytes) != 11)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }

            index += 2;

            byte folderLength = response.Payload[11];

            // index is now 12, the first byte of the folder name, which matches the literal offset
            // used below.
            index += 2;

            byte[] folderNameBytes = new byte[folderLength];
            Buffer.BlockCopy(response.Payload, 12, folderNameBytes, 0, folderLength);

            string folderName = (string)stringConverter.Convert(folderNameBytes);

            FileDumpStructure fileDumpStructure = new FileDumpStructure(folderName);

            // For example, a 6-byte folder name moves index to 18, where the files-count parameter
            // must start.
            index += folderLength;

            byte[] numberOfFilesInDirectoryParameterBytes = new byte[2];
            Buffer.BlockCopy(response.Payload, index, numberOfFilesInDirectoryParameterBytes, 0, 2);
            if ((Int16)int16Converter.Convert(numberOfFilesInDirectoryParameterBytes) != 8)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }

            // Skips the id 8 and its size byte to reach the 16-bit file count.
            index += 3;

            byte[] numberOfFilesParameterValueBytes = new byte[2];
            Buffer.BlockCopy(response.Payload, index, numberOfFilesParameterValueBytes, 0, 2);

            Int16 numberOfFiles = (Int16)int16Converter.Convert(numberOfFilesParameterValueBytes);

            index += 2;

            // Each file entry is a 2-byte id 9, a size byte, a length byte and the name; for
            // example, a 7-byte name advances index by 2 + 7 + 2 = 11.
            while (index < response.PayloadLength)
            {
                byte[] fileNameParameterIdBytes = new byte[2];
                Buffer.BlockCopy(response.Payload, index, fileNameParameterIdBytes, 0, 2);

                if ((Int16)int16Converter.Convert(fileNameParameterIdBytes) != 9)
                {
                    return Result.Fail<FileDumpStructure>("Invalid response");
                }

                index += 2;

                byte fileNameLengthParameterSizeValue = response.Payload[index];
                // The name length is taken from the second byte after the id, not from the size
                // byte.
                byte fileNameLengthParameterValue = response.Payload[index + 1];

                byte[] fileNameParameterValueBytes = new byte[fileNameLengthParameterValue];
                Buffer.BlockCopy(response.Payload, index + 2, fileNameParameterValueBytes, 0, fileNameLengthParameterValue);

                string fileName = (string)stringConverter.Convert(fileNameParameterValueBytes);

                fileDumpStructure.FileNames.Add(fileName);

                index += fileNameLengthParameterValue;

                index += 2;
            }

            // A count that differs from the number of names read fails the whole listing.
            if (fileDumpStructure.FileNames.Count != numberOfFiles)
            {
                return Result.Fail<FileDumpStructure>("Invalid response");
            }

            return Result.Ok(fileDumpStructure);
        }
    }

    /// <summary>
    /// Reads the name of a file found on the device. Layout: 0-1 id 1, 3 answer type 2; 4-5 id 2, 7
    /// return code; 8-9 id 9, 11 name length, then the name from offset 12.
    /// </summary>
    public sealed class CertificateExistanceInDeviceParser
    {
        private readonly AdvancedResponse _advancedResponse;

        public CertificateExistanceInDeviceParser(AdvancedResponse advancedResponse)
        {
            _advancedResponse = advancedResponse;
        }

        public Result<string> GetValue()
        {
            if (_advancedResponse == null || !_advancedResponse.IsValid)
            {
                return Result.Fail<string>(GetErrorMessage("Response is either null or not valid"));
            }

            int parameterIndex = 0;

            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();
            ByteToValueConverterFactory.Converter stringConverter = ByteToValueConverterFactory.Default.Get<string>();

            byte[] answerTypeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, answerTypeParameterBytes, 0, 2);
            Int16 answerTypeParameterId = (Int16)int16Converter.Convert(answerTypeParameterBytes);

            if (answerTypeParameterId != 0x0001)
            {
                return Result.Fail<string>(GetErrorMessage($"Incorrect parameter received. Expected 'answer type', received (parameter Id): {answerTypeParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte answerTypeParameterValue = _advancedResponse.Payload[parameterIndex];

            // The answer type value must be 2, the same value the download acknowledgement parsers
            // expect.
            if (answerTypeParameterValue != 0x02)
            {
                return Result.Fail<string>(GetErrorMessage($"Incorrect answer type value. Expected: 2, received: {answerTypeParameterValue}"));
            }
            parameterIndex += 1;

            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, returnCodeParameterBytes, 0, 2);
            Int16 returnCodeParameterId = (Int16)int16Converter.Convert(returnCodeParameterBytes);

            if (returnCodeParameterId != 0x0002)
            {
                return Result.Fail<string>(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (parameter Id): {returnCodeParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte returnCodeParameterValue = _advancedResponse.Payload[parameterIndex];

            // Return code 3 is reported as success with an empty string, so callers detect an
            // absent file by checking for empty rather than for failure; any other nonzero code
            // fails.
            if (returnCodeParameterValue != 0x00)
            {
                if (returnCodeParameterValue == 0x03) //File was not found on the storage of device
                {
                    return Result.Ok(string.Empty);
                }

                return Result.Fail<string>($"Return code value is an error. Errod code - {returnCodeParameterValue}");
            }
            parameterIndex += 1;

            byte[] fileNameParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, fileNameParameterBytes, 0, 2);
            Int16 fileNameParameterId = (Int16)int16Converter.Convert(fileNameParameterBytes);

            if (fileNameParameterId != 0x0009)
            {
                return Result.Fail<string>(GetErrorMessage($"Incorrect parameter received. Expected 'item name', received (parameter Id): {fileNameParameterId}"));
            }

            // Skips the id and size byte; offset 11 is the name length, so for example 0x08 reads
            // an 8-byte name from offsets 12-19.
            parameterIndex += 1 + 2;

            byte fileNameLenght = _advancedResponse.Payload[parameterIndex];

            parameterIndex += 1;

            byte[] fileNameValueBytes = new byte[fileNameLenght];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, fileNameValueBytes, 0, fileNameLenght);

            string fileName = (string)stringConverter.Convert(fileNameValueBytes);

            return Result.Ok(fileName);
        }

        private static string GetErrorMessage(string error)
        {
            return $"An error occured while parsing file download ACK (checking which certificate files exist).{error}";
        }
    }

}
