/*
 * Static helpers that send UDS-style service requests to a device over an IDeviceDataLink and read
 * the replies. The requests are read/write data by identifier, request download, request upload,
 * transfer data and transfer exit. SendDCLinkMessageAsync wraps each outgoing datagram in a DCCP1
 * or DCCP2 link message, chosen by the link's ConnectionProtocol, then SLIP-encodes and sends it.
 * Each reply is read as one frame, decoded by DiveCanResponseDecoder, parsed by the link, and
 * dispatched on its first byte to a typed parser. A failed send, read, decode or parse comes back
 * as a DiveCANResponse with Success false, while a parsed negative response comes back with
 * Success true and NegativeResponse set. Transfers must go request, numbered transfer-data
 * exchanges, then transfer exit, and every read takes the next frame on the link, so other traffic
 * sent in between would be read as the reply.
 */
using DiveCANNetwork;
using DiveCANNetwork.DiveCAN;
using DiveCANNetwork.SLIP;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.Common;
using QUARAREL.Device.Communication.Connection.Internal;
using QUARAREL.Device.Communication.Connection.Responses;
using QUARAREL.Device.Communication.Core.DeviceCommunication.Communicator;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Logging;

namespace QUARAREL.Device.Communication.Connection
{
    /// <summary>
    /// Has no instance state and every member is static, so calls share only the data link they are
    /// given.
    /// </summary>
    public class DiveCANTransport
    {
        /// <summary>
        /// Error codes put into DiveCANResponse.ErrorCode by this class. Several share a value: 2,
        /// 3 and 4 each appear twice. ErrorCode alone therefore cannot tell those cases apart, and
        /// ErrorMessage carries the distinguishing text.
        /// </summary>
        const int UPLOAD_REQUEST_PROBLEM = 1;//: Errors while receiving back the expected Response frame (e.g. uploadrequestresponse)
        const int NEGATIVE_RESPONSE_PARSE_FAIL = 2; //: ErrorCode: Problems while receiving error back from DDS (e.g. erroneousUploadRequest )
        const int RESPONSE_PARSE_FAIL = 5; //: ErrorCode: Any other errors on DiveCAN server while waiting for dataframe to be returned (e.g. uploadRequestResponse )
        const int REQUEST_UPLOAD_RESPONSE_PARSE_FAIL = 2; //: ErrorCode: Expecting error returned - some problems with the error dataframe
        const int REQUEST_TRANSFER_EXIT_RESPONSE_PARSE_FAIL = 3;
        const int TRANSFER_RESPONSE_PARSE_FAIL = 4;

        const int RDBI_RESPONSE_PARSE_FAIL = 3; //: Some form of Datagram/Message format/encoding errors
        const int UNKNOWN_SERVICE = 4; //: Some form of Datagram/Message format/encoding errors

        /// <summary>
        /// Values passed as dataFormat into the request download and request upload messages.
        /// </summary>
        public const int DATA_FORMAT_DEFAULT = 0;  // 0x00: Data Format: Default, Encrypted: No, Compressed: No
        /// <summary>
        /// UploadAsync in compressed mode stops once the last byte received so far equals this
        /// value.
        /// </summary>
        public const int END_OF_COMPRESSED_DATA = 0;  // data to indicate end of compressed data block

        /// <summary>
        /// Only this value switches UploadAsync to terminator-based completion; every other
        /// dataFormat ends on the byte count memSize.
        /// </summary>
        public const int DATA_FORMAT_COMPRESSED = 16;  // 0x10  Data Format: Encrypted: No, Compressed: Yes

        /// <summary>
        /// Sends one read-by-identifier request and then reads exactly one frame as its reply,
        /// using the short timeout. A send failure is returned without any read.
        /// </summary>
        public static async Task<DiveCANResponse<ReadDataByIdentifierResponse>> SendRDBIAsync(int targetAddress, int rdbiNumber, IDeviceDataLink dataLink)
        {

            /*  ****** Send Message ******* */
            ReadDataByIdentifierMessage message = new ReadDataByIdentifierMessage(rdbiNumber);

            // Every send in this class uses source address 255 and message type 0; only the target
            // and the datagram vary.
            DataLinkSendResult sendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
            if (!sendResult.Success)
            {
                return new DiveCANResponse<ReadDataByIdentifierResponse>().PropagateErrorFrom(sendResult);
            }

            // The reply may be a parsed response, a negative response with Success still true, or
            // a failure from the read, decode or parse step.
            return await ExpectRdbiResponse(dataLink, DiveCANResponse.ShortTimeoutInMS);
        }

       

        /// <summary>
        /// Same flow as SendRDBIAsync: build the write datagram, send it, then read one frame under
        /// the short timeout and parse it as the write reply.
        /// </summary>
        public static async Task<DiveCANResponse<WriteDataByIdentifierResponse>> SendWDBIAsync(int targetAddress, int wdbiNumber, byte[] data, IDeviceDataLink dataLink)
        {
            WriteDataByIdentifierMessage message = new WriteDataByIdentifierMessage(wdbiNumber, data);

            DataLinkSendResult sendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
            if (!sendResult.Success)
            {
                return new DiveCANResponse<WriteDataByIdentifierResponse>().PropagateErrorFrom(sendResult);
            }

            return await ExpectWdbiResponse(dataLink, DiveCANResponse.ShortTimeoutInMS);
        }

        /// <summary>
        /// Sends the write request but reads no frame, so the result reflects only the send step.
        /// </summary>
        public static async Task<DataLinkSendResult> SendWDBIWithoutResponseAsync(int targetAddress, int wdbiNumber, byte[] data, IDeviceDataLink dataLink)
        {
            WriteDataByIdentifierMessage message = new WriteDataByIdentifierMessage(wdbiNumber, data);

            return await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
        }

        // Definition
        // Download data to DataCollector from SecondaryDataBuffer/ExternalMemory.
        // == uploads data from DataCollector to SecondaryDataBuffer/ExternalMemory.
        public static async Task<DiveCANResponse<bool>> DownloadAsync(int targetAddress, int dataFormat, uint memAddress, byte[] dataBytes,
                                                                       IDeviceDataLink dataLink, EventHandler<TransferProgressEventArgs> onProgress, Action<int, int> progressBar = null)
        {
            // Used only for the elapsed-time line logged after the transfer exit succeeds.
            var startDT = DateTime.Now;

            /* ****** Send Request Download  ******* */
            DiveCANNetwork.UDS.RequestDownloadMessage message = new DiveCANNetwork.UDS.RequestDownloadMessage(dataFormat, memAddress, (uint)dataBytes.Length);
            // Announces the total length before any data goes out. The device's reply supplies the
            // block size used for the loop below.
            DataLinkSendResult sendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
            if (!sendResult.Success)
            {
                return new DiveCANResponse<bool>().PropagateErrorFrom(sendResult);
            }

            /* ****** Wait for a Response  ******* */
            DiveCANResponse<RequestDownloadResponse> requestDownloadResponse = await ExpectRequestDownloadResponseAsync(dataLink, DiveCANResponse.LongTimeoutInMS);

            // A negative reply to the download request is turned into a failure with
            // UPLOAD_REQUEST_PROBLEM. This differs from the negative reply inside the block loop,
            // which is returned with Success true.
            if (!requestDownloadResponse.Success)
            {
                return new DiveCANResponse<bool>().PropagateErrorFrom(requestDownloadResponse);
            } else if (requestDownloadResponse.NegativeResponse != null)
            {
                return new DiveCANResponse<bool>
                {
                    Success = false,
                    ErrorCode = UPLOAD_REQUEST_PROBLEM,
                    ErrorMessage = "DOWNLOAD_REQUEST_NEGATIVE_RESPONSE",
                    NegativeResponse = requestDownloadResponse.NegativeResponse
                };
            }

            // Each block carries at most MaxBlockLength - 2 bytes of data; for example,
            // MaxBlockLength 258 gives 256-byte blocks. The loop below advances only while this
            // value is positive.
            var maxBlockLength = requestDownloadResponse.Response.MaxBlockLength - 2;

            // Running offset into dataBytes. It also serves as the loop condition and the progress
            // count.
            int totalBytesSent = 0;
            // Block numbers start at 1 and are sent with each block; the sequence is 1..255, then
            // 0, 1, ... as handled at the end of the loop.
            int transferBlockCounter = 1;

            // With an empty dataBytes no block is sent, and control goes straight to the transfer
            // exit.
            while (totalBytesSent < dataBytes.Length)
            {

                // Called before each block with the bytes sent so far. It never receives the final
                // total; onProgress reports after each block instead.
                if (progressBar != null)
                    progressBar(totalBytesSent, dataBytes.Length);

                // Copies the next slice; only the last block can be shorter. For example, 1000
                // bytes with 256-byte blocks gives 256, 256, 256 and 232.
                byte[] blockToSend = dataBytes.Skip(totalBytesSent).Take((int)maxBlockLength).ToArray();
                TransferDataMessage transferData = new TransferDataMessage(transferBlockCounter, blockToSend);
                // Each block is sent and then acknowledged by its own reply before the next block,
                // so at most one block is in flight.
                DataLinkSendResult transferResponse = await SendDCLinkMessageAsync(255, targetAddress, 0, transferData.DataGram, dataLink);

                if (!transferResponse.Success)
                {
                    // The send error is logged, then returned with a suffix naming the step that
                    // failed.
                    Logger.Debug($"Firmware update Failed in download async sendDCLinkMessage to download datagram: error message: '{ transferResponse.ErrorCode }' '{transferResponse.ErrorMessage}'");
                    var cr =  new DiveCANResponse<bool>().PropagateErrorFrom(transferResponse);
                    cr.ErrorMessage = cr.ErrorMessage + " (sendDCLinkMessage)";
                    return cr;
                }

                // Uses a fixed 25001 ms wait for each block reply rather than the shared short or
                // long timeout.
                DiveCANResponse<TransferDataResponse> response = await ExpectTransferDataResponseAsync(dataLink, 25001);
                if (!response.Success)
                {
                    Logger.Debug($"Firmware update Failed in download async ExpectTransferDataResponseAsync: error message: '{ response.ErrorCode }' '{response.ErrorMessage}'");
                    var cr = new DiveCANResponse<bool>().PropagateErrorFrom(response);
                    cr.ErrorMessage = cr.ErrorMessage + " (ExpectTransferDataResponseAsync)";
                    return cr;
                }

                // A negative reply to a block ends the download with Success true, Response false
                // and NegativeResponse set. No transfer exit is sent in this case, so callers must
                // check NegativeResponse and not Success alone.
                if (response.NegativeResponse != null)
                {
                    return new DiveCANResponse<bool>
                    {
                        NegativeResponse = response.NegativeResponse,
                        Success = true
                    };
                }

                // Advances by the actual slice length, so the last short block brings the total
                // exactly to dataBytes.Length and ends the loop.
                totalBytesSent += blockToSend.Length;

                // The event is raised with a null sender, after the block has been acknowledged.
                onProgress?.Invoke(null, new TransferProgressEventArgs(TransferDirection.Send, totalBytesSent, dataBytes.Length));

                // Keeps the counter within one byte. Block 255 is followed by 0; for example, the
                // 256th block is sent with counter 0.
                if (transferBlockCounter == 0xff)
                {
                    transferBlockCounter = 0;
                }
                else
                {
                    transferBlockCounter++;
                }
            }

            // Send exit message
            DiveCANNetwork.UDS.RequestTransferExitMessage exitMessage = new DiveCANNetwork.UDS.RequestTransferExitMessage(null);
            // Sent only after all bytes are acknowledged. The exit message carries no parameters.
            DataLinkSendResult exitSendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, exitMessage.DataGram, dataLink);
            if (!exitSendResult.Success)
            {
                return new DiveCANResponse<bool>().PropagateErrorFrom(exitSendResult);
            }

            /* ****** Wait for a Transfer Exit Response  ******* */
            DiveCANResponse<RequestTransferExitResponse> requestExitResponse = await ExpectTransferExitResponseAsync(dataLink, DiveCANResponse.LongTimeoutInMS);
            // ExpectTransferExitResponseAsync treats a negative reply as an unexpected service, so
            // such a reply ends here as a failure.
            if (!requestExitResponse.Success)
            {
                return new DiveCANResponse<bool>().PropagateErrorFrom(requestExitResponse);
            }

            // Logs wall-clock duration and the byte count. The two counts can differ only if the
            // loop left early, and every early exit returns before this line.
            Logger.Debug($"{DateTime.Now:HH:mm:ss.fff} Download to DC took {DateTime.Now - startDT} and sent {totalBytesSent} bytes. Expected to send {dataBytes.Length}");


            // Response true is set only on this path, after the data blocks and the exit have all
            // been acknowledged.
            return new DiveCANResponse<bool>{ Success = true, Response = true, };
        }


        /// <summary>
        /// Reads one frame within timeoutMs, then hands it to the synchronous processor so the
        /// parsing can be tested without a live link.
        /// </summary>
        private static async Task<DiveCANResponse<RequestDownloadResponse>> ExpectRequestDownloadResponseAsync(IDeviceDataLink dataLink, int timeoutMs)
        {
            var readResult = await dataLink.ReadFrameAsync(timeoutMs);
            return ExpectedRequestDownloadResultProcess(readResult, dataLink);
        }

        // moved out from ExpectRequestDownloadResponseAsync() for easy unit test
        public static DiveCANResponse<RequestDownloadResponse> ExpectedRequestDownloadResultProcess(DataLinkReadResult<byte[]> readResult, IDeviceDataLink dataLink)
        {
            // The reply goes through a fixed pipeline: link read result, DiveCAN decode,
            // link-level parse, then a service byte switch. Each stage stops at the first failure
            // and passes its error on.
            if (!readResult.Success)
            {
                return new DiveCANResponse<RequestDownloadResponse>().PropagateErrorFrom(readResult);
            }
            // Turns the raw frame bytes into the payload that the link's ParseMessage expects.
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(readResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<RequestDownloadResponse>().PropagateErrorFrom(decodeResult);
            }
            // Parsing is delegated to the link, so DCCP1 and DCCP2 links each apply their own
            // framing.
            IDiveCANLinkMessage dccMessage = dataLink.ParseMessage(decodeResult.Data);
            // An empty Data array is rejected here, so indexing Data[0] below is always valid.
            if (dccMessage == null || dccMessage.Data.Length == 0)
            {
                return LinkMessageFormatIncorrect<RequestDownloadResponse>();
            }
            // The first data byte selects the service. Only the download response and a negative
            // response are accepted here.
            byte priorityAndServiceTag = dccMessage.Data[0];
            switch (priorityAndServiceTag)
            {
                // Parse returning null means the payload did not match the expected download
                // response layout.
                case ServiceMessage.RequestDownloadResponse: // *t*  Request Download Response message

                    RequestDownloadResponse requestDownloadResponse = RequestDownloadResponse.Parse(dccMessage.Data);
                    if (requestDownloadResponse == null)
                    {
                        return new DiveCANResponse<RequestDownloadResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] RequestDownloadResponseMessage format incorrect."
                        };
                    }
                    return new DiveCANResponse<RequestDownloadResponse> { Success = true, Response = requestDownloadResponse };

                // A negative reply is a valid outcome here, so it returns Success true with no
                // Response. DownloadAsync then turns it into a failure.
                case ServiceMessage.NegativeResponse:  // * Negative Response message
                    NegativeResponse negResponse = NegativeResponse.Parse(dccMessage.Data);
                    if (negResponse == null)
                    {
                        return new DiveCANResponse<RequestDownloadResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: Negative Response Parse fail."
                        };
                    }
                    // Response stays at its default here; callers must test NegativeResponse
                    // before reading Response.
                    return new DiveCANResponse<RequestDownloadResponse> { Success = true, NegativeResponse = negResponse };

                // Any other service byte is a failure, and the byte's decimal value is put into
                // the message.
                default:
                    return new DiveCANResponse<RequestDownloadResponse>
                    {
                        Success = false,
                        ErrorCode = UNKNOWN_SERVICE,
                        ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. RequestDownloadResponse [{dccMessage.Data[0]}]"
                    };
            }
        }



        /// <summary>
        /// sends a request Upload to the target. Requires a dataFormat and  
        /// </summary>
        /// <param name="targetAddress"></param>
        /// <param name="dataFormat"></param>
        /// <param name="memAddress"></param>
        /// <param name="memSize"></param>
        /// <param name="dataLink"></param>
        /// <param name="onProgress"></param>
        /// <returns></returns>
        public static async Task<DiveCANResponse<byte[]>> UploadAsync(int targetAddress, int dataFormat, uint memAddress, uint memSize, IDeviceDataLink dataLink, EventHandler<TransferProgressEventArgs> onProgress)
        {
            // Upload flow: request upload, then repeated empty transfer-data requests, each
            // answered with a data block, then transfer exit. The end of the loop is decided by
            // dataFormat.
            var start = DateTime.Now;
            /* ****** Request Upload ******* */
            DiveCANNetwork.UDS.RequestUploadMessage message = new DiveCANNetwork.UDS.RequestUploadMessage(dataFormat, memAddress, memSize);
            // Tells the device the memory address and size to read. Blocks are requested only
            // after the device accepts this request.
            DataLinkSendResult sendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
            if (!sendResult.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(sendResult);
            }

            /* ****** Wait for Request Upload Response  ******* */
            DiveCANResponse<RequestUploadResponse> requestUploadResponse = await ExpectRequestUploadResponse(dataLink, DiveCANResponse.ShortTimeoutInMS);
            // Read, decode and parse failures from the upload request reply pass through
            // unchanged.
            if (!requestUploadResponse.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(requestUploadResponse);
            }else if (requestUploadResponse.NegativeResponse != null)
            {
                // A refusal returns Success true with the device's response code in ErrorCode.
                // ErrorMessage comes from the parse result, which set no message on this path.
                return new DiveCANResponse<byte[]> { Success = true, NegativeResponse = requestUploadResponse.NegativeResponse, 
                    ErrorCode = requestUploadResponse.NegativeResponse.ResponseCode, ErrorMessage = requestUploadResponse.ErrorMessage };
            }
                       
            
            // The logged Size*3 matches the initial buffer length allocated below.
            Logger.Debug($"Upload Async: Addr:'{memAddress}' Size:'{memSize}', Size*3:'{memSize * 3}', dataFormat:'{dataFormat}'");

            // Starts at three times memSize because blocks can bring in more than memSize bytes.
            // If memSize is 0 the array starts empty and relies on the resize below.
            byte[] receivedBytes = new byte[memSize * 3]; // x3, *2 is too small in some occasions
            // Write offset into receivedBytes. In byte-count mode it also decides when the loop
            // ends.
            int totalBytesReceived = 0;

            // Same counter scheme as DownloadAsync: starts at 1, and 255 wraps to 0.
            int transferBlockCounter = 1;

            // IMPORTANT:
            // old logic using sample completionTrackBytes can fail than the new data format logic
            // will get into endless loop. Let's move the sanity check of while loop here.

            Func<bool> whileFunc;
            // The end test is chosen once, before the loop; the lambdas read the current
            // totalBytesReceived and receivedBytes on each pass.
            if (dataFormat == DATA_FORMAT_COMPRESSED)
            {

                // Compressed mode always requests at least one block, because totalBytesReceived 0
                // passes. The zero check also keeps the index from reaching -1. For example,
                // blocks ending ...07 then ...00 stop after the second one.
                whileFunc = () => (totalBytesReceived == 0) || (receivedBytes[totalBytesReceived - 1] != END_OF_COMPRESSED_DATA);
            }
            else
            {
                // Byte-count mode stops once at least memSize bytes have arrived. With memSize 0,
                // no block is requested and the exit follows at once.
                whileFunc = () => totalBytesReceived < memSize;
            }

            // Each pass requests one block, stores it, and then checks the end test again.
            while (whileFunc())
            {
                /* ****** Send Transfer Load Data message ******* */
                var td = new TransferDataMessage(transferBlockCounter);
                // The message carries only the block counter, with no data; the device answers
                // with the next block.
                DataLinkSendResult transferMessage = await SendDCLinkMessageAsync(255, targetAddress, 0, td.DataGram, dataLink);
                if (!transferMessage.Success)
                {
                    return new DiveCANResponse<byte[]>().PropagateErrorFrom(transferMessage);
                }

                /* ****** Expect Transfer Load Data response ******* */
                DiveCANResponse<TransferDataResponse> response = await ExpectTransferDataResponseAsync(dataLink, DiveCANResponse.ShortTimeoutInMS);
                // A read timeout or decode error here aborts the upload without sending a transfer
                // exit.
                if (!response.Success)
                {
                    return new DiveCANResponse<byte[]>().PropagateErrorFrom(response);
                }

                // A negative reply mid-transfer returns Success true with no data, and no transfer
                // exit is sent.
                if (response.NegativeResponse != null)
                {
                    return new DiveCANResponse<byte[]> { NegativeResponse = response.NegativeResponse, Success = true };
                }

                // Increase received data array if not large enough, this should be a last resort as we only increase in blockLengths of 255
                if (receivedBytes.Length <= totalBytesReceived + response.Response.Data.Length)
                {
                    // The buffer grows to double its size, or to exactly what is needed if that is
                    // larger. For example, length 300 with 290 stored and a 20-byte block gives
                    // max(600, 310) = 600. Because the test uses <=, a block that fills the array
                    // exactly also triggers growth.
                    var newLength = Math.Max(receivedBytes.Length * 2, totalBytesReceived + response.Response.Data.Length);
                    Logger.Debug($"Resizing bytes! {totalBytesReceived} + {response.Response.Data.Length} = {totalBytesReceived + response.Response.Data.Length} > {receivedBytes.Length}, so now {newLength}");
                    // Array.Resize allocates a new array and copies the old contents. The
                    // whileFunc lambdas capture the variable, not the array, so they see the new
                    // array.
                    Array.Resize(ref receivedBytes, newLength);
                }

                // Blocks are appended in arrival order; the block counter is not checked against
                // the reply.
                response.Response.Data.CopyTo(receivedBytes, totalBytesReceived);
                // The new total drives the byte-count end test on the next pass.
                totalBytesReceived += response.Response.Data.Length;
                // The total reported is memSize, so in compressed mode the received count can pass
                // the reported total.
                onProgress?.Invoke(null, new TransferProgressEventArgs(TransferDirection.Receive, totalBytesReceived, (int)memSize));

                // Keeps the counter within one byte, so 256 blocks end on counter 0.
                if (transferBlockCounter == 0xff)
                {
                    transferBlockCounter = 0;
                }
                else
                {
                    transferBlockCounter++;
                }
            }

            // Send exit message
            DiveCANNetwork.UDS.RequestTransferExitMessage exitMessage = new DiveCANNetwork.UDS.RequestTransferExitMessage(null);
            // Sent only after the loop's end test is met, never on the early returns above.
            DataLinkSendResult exitSendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, exitMessage.DataGram, dataLink);
            if (!exitSendResult.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(exitSendResult);
            }

            /* ****** Wait for a Transfer Exit Response  ******* */
            DiveCANResponse<RequestTransferExitResponse> requestExitResponse = await ExpectTransferExitResponseAsync(dataLink, DiveCANResponse.ShortTimeoutInMS);
            // The short timeout is used here, whereas DownloadAsync waits on the long one for its
            // exit reply.
            if (!requestExitResponse.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(requestExitResponse);
            }

            var stopTime = DateTime.Now;
            var elapsed = stopTime - start;
            // Double division: a zero elapsed time yields Infinity rather than an exception, and
            // this value is only logged.
            var throughputBps = totalBytesReceived / elapsed.TotalSeconds;

            Logger.Debug(
                $"Upload completed | " +
                $"Time={stopTime:HH:mm:ss.fff} | " +
                $"Duration={elapsed.TotalMilliseconds:F0} ms | " +
                $"BytesReceived={totalBytesReceived} | " +
                $"ExpectedBytes={memSize} | " +
                $"Throughput={throughputBps:F2} B/s"
            );

            // get rid of the extra padding  blocks
            var trimmedOutdata = DataUtils.TrimTrailingEmptyRecords(receivedBytes);

            // The array passed for trimming is the whole buffer, including unused zero space past
            // totalBytesReceived. It is not cut at totalBytesReceived first.
            return new DiveCANResponse<byte[]> { Success = true, Response = trimmedOutdata };
        }


        /// <summary>
        /// Same request, block loop and exit as UploadAsync, but the caller's onCompleteCheck
        /// decides when to stop. The callback receives the entire buffer, not the count received,
        /// so it must judge completion from the contents.
        /// </summary>
        public static async Task<DiveCANResponse<byte[]>> UploadAsyncNEW(int targetAddress, int dataFormat, uint memAddress, uint memSize, IDeviceDataLink dataLink, Func<byte[], bool> onCompleteCheck, EventHandler<TransferProgressEventArgs> onProgress)
        {
			// Start time for the duration and throughput log after the exit.
			var start = DateTime.Now;
			/* ****** Request Upload ******* */
			DiveCANNetwork.UDS.RequestUploadMessage message = new DiveCANNetwork.UDS.RequestUploadMessage(dataFormat, memAddress, memSize);
		    // The request upload, with address, size and format, is sent exactly as in
		    // UploadAsync.
		    DataLinkSendResult sendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, message.DataGram, dataLink);
            if (!sendResult.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(sendResult);
            }

            /* ****** Wait for Request Upload Response  ******* */
            DiveCANResponse<RequestUploadResponse> requestUploadResponse = await ExpectRequestUploadResponse(dataLink, DiveCANResponse.ShortTimeoutInMS);
            // Read, decode and parse errors from the request reply are returned unchanged.
            if (!requestUploadResponse.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(requestUploadResponse);
            } else if (requestUploadResponse.NegativeResponse != null )
            {
                // Same refusal handling as UploadAsync: Success true, with the device's response
                // code in ErrorCode.
                return new DiveCANResponse<byte[]> { Success = true, NegativeResponse = requestUploadResponse.NegativeResponse, 
                    ErrorCode = requestUploadResponse.NegativeResponse.ResponseCode, ErrorMessage = requestUploadResponse.ErrorMessage }  ;
            }

            // Logs the same parameters as UploadAsync before the block loop starts.
            Logger.Debug($"Upload Async: Addr:'{memAddress}' Size:'{memSize}', Size*3:'{memSize * 3}', dataFormat:'{dataFormat}'");

            // Fresh zero-filled buffer. onCompleteCheck sees it before any block arrives, so the
            // callback must return false for an all-zero array of this length, or no block is
            // requested.
            byte[] receivedBytes = new byte[memSize*3];  // x3, *2 is too small in some occasions
            // Write offset for the next block. It is not passed to onCompleteCheck.
            int totalBytesReceived = 0;

            // Counter for the first requested block, wrapping after 255 as in UploadAsync.
            int transferBlockCounter = 1;

            // Checked before each request. After a resize, the callback receives the new, larger
            // array with zeros past the data.
            while (!onCompleteCheck.Invoke(receivedBytes))
            {
                /* ****** Send Transfer Load Data message ******* */
                TransferDataMessage td = new TransferDataMessage(transferBlockCounter);
                // An empty transfer request; the reply carries the next block of data.
                DataLinkSendResult transferMessage = await SendDCLinkMessageAsync(255, targetAddress, 0, td.DataGram, dataLink);
                if (!transferMessage.Success)
                {
                    return new DiveCANResponse<byte[]>().PropagateErrorFrom(transferMessage);
                }

                /* ****** Expect Transfer Load Data response ******* */
                DiveCANResponse<TransferDataResponse> response = await ExpectTransferDataResponseAsync(dataLink, DiveCANResponse.ShortTimeoutInMS);
                // An error while waiting for the block ends the upload without a transfer exit.
                if (!response.Success)
                {
                    return new DiveCANResponse<byte[]>().PropagateErrorFrom(response);
                }

                // A negative reply returns at once with Success true and no data.
                if (response.NegativeResponse != null)
                {
                    return new DiveCANResponse<byte[]> { NegativeResponse = response.NegativeResponse, Success = true };
                }

				// Increase received data array if not large enough, this should be a last resort as we only increase in blockLengths of 255
				if (receivedBytes.Length <= totalBytesReceived + response.Response.Data.Length)
				{
					// Same growth rule as UploadAsync: double the length, or the exact need if
					// that is larger.
					var newLength = Math.Max(receivedBytes.Length * 2, totalBytesReceived + response.Response.Data.Length);
					Logger.Debug($"Resizing bytes! {totalBytesReceived} + {response.Response.Data.Length} = {totalBytesReceived + response.Response.Data.Length} > {receivedBytes.Length}, so now {newLength}");
					Array.Resize(ref receivedBytes, newLength);
				}

				// Appends the block at the current offset, which the growth step above has made
				// room for.
				response.Response.Data.CopyTo(receivedBytes, totalBytesReceived);
                totalBytesReceived += response.Response.Data.Length;
                // Progress is reported against memSize even though completion here is decided by
                // the callback.
                onProgress?.Invoke(null, new TransferProgressEventArgs(TransferDirection.Receive, totalBytesReceived, (int)memSize));

                // Keeps the counter in one byte: 255 is followed by 0.
                if (transferBlockCounter == 0xff)
                {
                    transferBlockCounter = 0;
                }
                else
                {
                    transferBlockCounter++;
                }
            }

            // Send exit message
            DiveCANNetwork.UDS.RequestTransferExitMessage exitMessage = new DiveCANNetwork.UDS.RequestTransferExitMessage(null);
            // The exit is sent only after onCompleteCheck returns true.
            DataLinkSendResult exitSendResult = await SendDCLinkMessageAsync(255, targetAddress, 0, exitMessage.DataGram, dataLink);
            if (!exitSendResult.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(exitSendResult);
            }

            /* ****** Wait for a Transfer Exit Response  ******* */
            DiveCANResponse<RequestTransferExitResponse> requestExitResponse = await ExpectTransferExitResponseAsync(dataLink, DiveCANResponse.ShortTimeoutInMS);
            // A failed or unexpected exit reply discards all the data received.
            if (!requestExitResponse.Success)
            {
                return new DiveCANResponse<byte[]>().PropagateErrorFrom(requestExitResponse);
            }

			var stopTime = DateTime.Now;
			var elapsed = stopTime - start;
			// Only logged. A zero elapsed time gives Infinity here, not an exception.
			var throughputBps = totalBytesReceived / elapsed.TotalSeconds;
			
			Logger.Debug(
				$"Upload completed | " +
				$"Time={stopTime:HH:mm:ss.fff} | " +
				$"Duration={elapsed.TotalMilliseconds:F0} ms | " +
				$"BytesReceived={totalBytesReceived} | " +
				$"ExpectedBytes={memSize} | " +
				$"Throughput={throughputBps:F2} B/s"
			);

			// get rid of the extra padding  blocks
			var trimmedOutdata = DataUtils.TrimTrailingEmptyRecords(receivedBytes);

            // Returns the trimmed buffer, which is built from the whole array rather than only the
            // filled part.
            return new DiveCANResponse<byte[]> { Success = true, Response = trimmedOutdata };
        }

        /// <summary>
        /// Reads one frame within the given timeout and passes it to the testable processor below.
        /// </summary>
        private static async Task<DiveCANResponse<RequestTransferExitResponse>> ExpectTransferExitResponseAsync(IDeviceDataLink dataLink, int timeout)
        {
            var readResult = await dataLink.ReadFrameAsync(timeout);
            return ProcessRequestTransferExitResponse(readResult, dataLink);
        }

        // moved out from ExpectTransferExitResponseAsync for easy test
        public static DiveCANResponse<RequestTransferExitResponse> ProcessRequestTransferExitResponse(DataLinkReadResult<byte[]> readResult, IDeviceDataLink dataLink)
        {
            // Same read, decode and parse pipeline as the download reply processor, but with no
            // negative-response branch.
            if (!readResult.Success)
            {
                return new DiveCANResponse<RequestTransferExitResponse>().PropagateErrorFrom(readResult);
            }
            // Decode failures pass through with their own code and message.
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(readResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<RequestTransferExitResponse>().PropagateErrorFrom(decodeResult);
            }
            // The link parses the decoded payload into a message with a Data array.
            IDiveCANLinkMessage dccMessage = dataLink.ParseMessage(decodeResult.Data);
            if (dccMessage == null || dccMessage.Data.Length == 0)
            {
                return LinkMessageFormatIncorrect<RequestTransferExitResponse>();
            }
            // Only the transfer exit response is accepted. A negative reply falls into the else
            // branch and is reported as UNKNOWN_SERVICE.
            if (dccMessage.Data[0] == ServiceMessage.RequestTransferExitResponse)// *w*  Request Transfer Exit Response
            {
                RequestTransferExitResponse requestTransferExitResponse = RequestTransferExitResponse.Parse(dccMessage.Data);
                if (requestTransferExitResponse == null)
                {
                    return new DiveCANResponse<RequestTransferExitResponse>
                    {
                        Success = false,
                        ErrorCode = REQUEST_TRANSFER_EXIT_RESPONSE_PARSE_FAIL,
                        ErrorMessage = "[DiveCANTransport] RequestTransferExitResponse format incorrect."
                    };
                }
                return new DiveCANResponse<RequestTransferExitResponse> { Success = true, Response = requestTransferExitResponse };
            }
            else
            {
                // The service byte is put into the message in decimal, to help identify what
                // arrived instead.
                return new DiveCANResponse<RequestTransferExitResponse>
                {
                    Success = false,
                    ErrorCode = UNKNOWN_SERVICE,
                    ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. RequestTransferExitResponse [{dccMessage.Data[0]}]"
                };
            }
        }


        /// <summary>
        /// Handles the reply to a request upload. Its structure matches
        /// ExpectedRequestDownloadResultProcess, but the read and the parsing are kept in one
        /// method.
        /// </summary>
        static async Task<DiveCANResponse<RequestUploadResponse>> ExpectRequestUploadResponse(IDeviceDataLink dataLink, int timeoutMs)
        {
            // Exactly one frame is read; a timeout surfaces as a failed read result.
            DataLinkReadResult<byte[]> readResult = await dataLink.ReadFrameAsync(timeoutMs);
            
            if (!readResult.Success)
            {
                return new DiveCANResponse<RequestUploadResponse>().PropagateErrorFrom(readResult);
            }
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(readResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<RequestUploadResponse>().PropagateErrorFrom(decodeResult);
            }
            IDiveCANLinkMessage dccMessage = dataLink.ParseMessage(decodeResult.Data);
            // The length check keeps the Data[0] access below in bounds.
            if (dccMessage == null || dccMessage.Data.Length == 0)
            {
                return LinkMessageFormatIncorrect<RequestUploadResponse>();
            }
            byte priorityAndServiceTag = dccMessage.Data[0];
            switch (priorityAndServiceTag)
            {
                // Parse returns null when the payload does not fit the upload response layout.
                case ServiceMessage.RequestUploadResponse: // *u*  Request Upload Response
                    RequestUploadResponse requestUploadResponse = RequestUploadResponse.Parse(dccMessage.Data);
                    if (requestUploadResponse == null)
                    {
                        return new DiveCANResponse<RequestUploadResponse>
                        {
                            Success = false,
                            ErrorCode = REQUEST_UPLOAD_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] RequestUploadResponseMessage format incorrect."
                        };
                    }
                    return new DiveCANResponse<RequestUploadResponse> { Success = true, Response = requestUploadResponse };

                // A refusal of the upload request is handed back for UploadAsync to report.
                case ServiceMessage.NegativeResponse:  // * Negative Response message
                    NegativeResponse negResponse = NegativeResponse.Parse(dccMessage.Data);

                    if (negResponse == null)
                    {
                        return new DiveCANResponse<RequestUploadResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: Negative Response Parse fail."
                        };
                    }
                    // Success is true with only NegativeResponse set, so UploadAsync checks
                    // NegativeResponse next.
                    return new DiveCANResponse<RequestUploadResponse> { Success = true, NegativeResponse = negResponse };

                // Any other service byte fails with UNKNOWN_SERVICE.
                default:
                    return new DiveCANResponse<RequestUploadResponse>
                    {
                        Success = false,
                        ErrorCode = UNKNOWN_SERVICE,
                        ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. RequestUploadResponse [{dccMessage.Data[0]}]"
                    };

            }
        }


        /// <summary>
        /// Used by both the download and upload loops for every block reply.
        /// </summary>
        private static async Task<DiveCANResponse<TransferDataResponse>> ExpectTransferDataResponseAsync(IDeviceDataLink dataLink, int timeoutMs)
        {
            var readResult = await dataLink.ReadFrameAsync(timeoutMs);
            return ProcessResultForExpectTransferDataResponse(readResult, dataLink);
        }

        // moved out for easy test
        public static DiveCANResponse<TransferDataResponse> ProcessResultForExpectTransferDataResponse(DataLinkReadResult<byte[]> dataLinkReadResult, IDeviceDataLink dataLink)
        {
            // Read failures are logged before being passed on, since this path runs once per
            // block.
            if (!dataLinkReadResult.Success)
            {
                Logger.Debug($"Firmware update Failed ExpectTransferDataResponseAsync: read result '{ dataLinkReadResult.ErrorCode} {dataLinkReadResult.ErrorMessage}'" );

                return new DiveCANResponse<TransferDataResponse>().PropagateErrorFrom(dataLinkReadResult);
            }
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(dataLinkReadResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<TransferDataResponse>().PropagateErrorFrom(decodeResult);
            }
            IDiveCANLinkMessage dcMessage = dataLink.ParseMessage(decodeResult.Data);
            // Unlike the other parsers, this check does not use LinkMessageFormatIncorrect: it
            // reports NEGATIVE_RESPONSE_PARSE_FAIL with its own message.
            if (dcMessage == null || dcMessage.Data.Length == 0)
            {
                return new DiveCANResponse<TransferDataResponse>
                {
                    ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                    ErrorMessage = "DiveCAN parse fail.",
                    Success = false
                };
            }


            byte priorityAndServiceTag = dcMessage.Data[0];
            switch (priorityAndServiceTag)
            {
                // In uploads the parsed response's Data holds the block contents that the caller
                // appends.
                case ServiceMessage.TransferDataResponse: // *v*  Transfer Data Response message
                    TransferDataResponse transferDataResponse = TransferDataResponse.Parse(dcMessage.Data);
                    if (transferDataResponse == null)
                    {
                        Logger.Debug( $"{DateTime.Now:HH:mm:ss.fff} transferDataResponse == null" );

                        return new DiveCANResponse<TransferDataResponse>
                        {
                            Success = false,
                            ErrorCode = TRANSFER_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: transferDataResponse Parse fail."
                        };
                    }
                    // Response is set only on this branch; the loops read response.Response.Data
                    // only after ruling out NegativeResponse.
                    return new DiveCANResponse<TransferDataResponse> { Success = true, Response = transferDataResponse };

                // A negative reply stops the block loops in both transfer directions.
                case ServiceMessage.NegativeResponse:  // * Negative Response message
                    NegativeResponse negResponse = NegativeResponse.Parse(dcMessage.Data);

                    if (negResponse == null)
                    {
                        return new DiveCANResponse<TransferDataResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: Negative Response Parse fail."
                        };
                    }
                    Logger.Debug( $"{DateTime.Now:HH:mm:ss.fff}  Neg result Success = true" );
                    // Returned as a success so the loop callers can tell a device refusal from a
                    // link or parse error.
                    return new DiveCANResponse<TransferDataResponse> { Success = true, NegativeResponse = negResponse };


                // Any other service byte is logged and reported as UNKNOWN_SERVICE.
                default:
                    Logger.Debug( $"{DateTime.Now:HH:mm:ss.fff} default:" );

                    return new DiveCANResponse<TransferDataResponse>
                    {
                        Success = false,
                        ErrorCode = UNKNOWN_SERVICE,
                        ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. TransferDataResponse [{dcMessage.Data[0]}]"
                    };
            }
        }

        /// <summary>
        /// Public, so callers can read one more reply frame themselves. Each call consumes exactly
        /// one frame from the link.
        /// </summary>
        public static async Task<DiveCANResponse<ReadDataByIdentifierResponse>> ExpectRdbiResponse(IDeviceDataLink dataLink, int timeoutMs)
        {
            DataLinkReadResult<byte[]> readResult = await dataLink.ReadFrameAsync(timeoutMs);
            if (!readResult.Success)
            {
                return new DiveCANResponse<ReadDataByIdentifierResponse>().PropagateErrorFrom(readResult);
            }
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(readResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<ReadDataByIdentifierResponse>().PropagateErrorFrom(decodeResult);
            }
            IDiveCANLinkMessage dccMessage = dataLink.ParseMessage(decodeResult.Data);
            if (dccMessage == null || dccMessage.Data.Length == 0)
            {
                return LinkMessageFormatIncorrect<ReadDataByIdentifierResponse>();
            }

            // The first data byte picks the branch: a read response, a negative response, or
            // anything else.
            byte priorityAndServiceTag = dccMessage.Data[0];

            switch (priorityAndServiceTag)
            {
                // Parse returns null when the payload does not fit the read-by-identifier response
                // layout.
                case ServiceMessage.ReadDataByIdentifierResponse: // *b*  Read Data By Identifier Response message
                    ReadDataByIdentifierResponse readDataByIdentityResponse = ReadDataByIdentifierResponse.Parse(dccMessage.Data);
                    if (readDataByIdentityResponse == null)
                    {
                        return new DiveCANResponse<ReadDataByIdentifierResponse>
                        {
                            Success = false,
                            ErrorCode = RDBI_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: Read Data By Identifier Response format incorrect."
                        };
                    }
                    return new DiveCANResponse<ReadDataByIdentifierResponse> { Success = true, Response = readDataByIdentityResponse };

                // A negative reply returns Success true with NegativeResponse set and no Response.
                case ServiceMessage.NegativeResponse:  // * Negative Response message
                    NegativeResponse negResponse = NegativeResponse.Parse(dccMessage.Data);

                    if (negResponse == null)
                    {
                        return new DiveCANResponse<ReadDataByIdentifierResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: NegativeResponseMessage format incorrect."
                        };
                    }
                    return new DiveCANResponse<ReadDataByIdentifierResponse> { Success = true, NegativeResponse = negResponse };

                // Unexpected services fail with UNKNOWN_SERVICE and the byte value in the message.
                default:
                    return new DiveCANResponse<ReadDataByIdentifierResponse>
                    {
                        Success = false,
                        ErrorCode = UNKNOWN_SERVICE,
                        ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. ReadDataByIdentifierResponse [{dccMessage.Data[0]}]"
                    };
            }
        }

        /// <summary>
        /// Same single-frame read and dispatch as ExpectRdbiResponse, but for the write reply.
        /// </summary>
        public static async Task<DiveCANResponse<WriteDataByIdentifierResponse>> ExpectWdbiResponse(IDeviceDataLink dataLink, int timeoutMs)
        {
            DataLinkReadResult<byte[]> readResult = await dataLink.ReadFrameAsync(timeoutMs);
            if (!readResult.Success)
            {
                return new DiveCANResponse<WriteDataByIdentifierResponse>().PropagateErrorFrom(readResult);
            }
            DiveCanDecodeResult decodeResult = DiveCanResponseDecoder.DecodeDiveCanResponse(readResult.Data);
            if (!decodeResult.Success)
            {
                return new DiveCANResponse<WriteDataByIdentifierResponse>().PropagateErrorFrom(decodeResult);
            }
            IDiveCANLinkMessage dccMessage = dataLink.ParseMessage(decodeResult.Data);
            if (dccMessage == null || dccMessage.Data.Length == 0)
            {
                return LinkMessageFormatIncorrect<WriteDataByIdentifierResponse>();
            }
            byte priorityAndServiceTag = dccMessage.Data[0];

            switch (priorityAndServiceTag)
            {
                case ServiceMessage.WriteDataByIdentifierResponse: // *n*  Write Data By Identifier Response message
                    // On a parse failure this branch reports RDBI_RESPONSE_PARSE_FAIL with the
                    // read-by-identifier message text, so ErrorCode and ErrorMessage look the same
                    // as for a failed read.
                    WriteDataByIdentifierResponse readDataByIdentityResponse = WriteDataByIdentifierResponse.Parse(dccMessage.Data);
                    if (readDataByIdentityResponse == null)
                    {
                        return new DiveCANResponse<WriteDataByIdentifierResponse>
                        {
                            Success = false,
                            ErrorCode = RDBI_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: Read Data By Identifier Response format incorrect."
                        };
                    }
                    return new DiveCANResponse<WriteDataByIdentifierResponse> { Success = true, Response = readDataByIdentityResponse };

                // A device refusal of the write comes back with Success true and NegativeResponse
                // set.
                case ServiceMessage.NegativeResponse:  // * Negative Response message
                    NegativeResponse negResponse = NegativeResponse.Parse(dccMessage.Data);
                    if (negResponse == null)
                    {
                        return new DiveCANResponse<WriteDataByIdentifierResponse>
                        {
                            Success = false,
                            ErrorCode = NEGATIVE_RESPONSE_PARSE_FAIL,
                            ErrorMessage = "[DiveCANTransport] Error: NegativeResponseMessage format incorrect."
                        };
                    }
                    return new DiveCANResponse<WriteDataByIdentifierResponse> { Success = true, NegativeResponse = negResponse };

                // Any other service byte fails with UNKNOWN_SERVICE.
                default:
                    return new DiveCANResponse<WriteDataByIdentifierResponse>
                    {
                        Success = false,
                        ErrorCode = UNKNOWN_SERVICE,
                        ErrorMessage = $"[DiveCANTransport] Error: Unexpected ServiceMessage. WriteDataByIdentifierResponse [{dccMessage.Data[0]}]"
                    };
            }
        }


        /// <summary>
        /// The reply when ParseMessage gives no message, or one without a service byte.
        /// </summary>
        private static DiveCANResponse<T> LinkMessageFormatIncorrect<T>()
        {
            // Used by every reply parser in this class except
            // ProcessResultForExpectTransferDataResponse, which builds its own error for the same
            // case.
            return new DiveCANResponse<T>
            {
                Success = false,
                ErrorCode = RESPONSE_PARSE_FAIL,
                ErrorMessage = "[DiveCANTransport] Error: DiveCAN link message format incorrect."
            };
        }

        /// <summary>
        /// The single send path for the class: it adjusts the target, frames the datagram for the
        /// link's protocol, SLIP-encodes it, logs it, and sends it.
        /// </summary>
        private static async Task<DataLinkSendResult> SendDCLinkMessageAsync(int sourceAddress, int targetAddress, int messageType, byte[] dataGram, IDeviceDataLink dataLink)
        {
            // Only 129 is remapped; every other address passes through unchanged.
            if (targetAddress == 129)  // weird conversion. Unsure about how this happens. Duplicated at another place.
            {
                targetAddress = 128;
            }

            // The framing depends on the link's ConnectionProtocol, so the same datagram can
            // produce different bytes on different links.
            byte[] message = GetProtocolSlipPacket(dataLink.ConnectionProtocol, sourceAddress, targetAddress, messageType, dataGram);

            // Logs the final SLIP-encoded bytes in hex, exactly as they are handed to the link.
            Logger.Spam($"DiveCANTransport SendAsync[{dataLink.GetType().Name}]: {DiagnosticExtensions.ToHexString(message)}");

            // ConfigureAwait(false) affects only the rest of this method; callers' own awaits
            // resume as usual.
            return await dataLink.SendAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses the link message type from the protocol and returns the SLIP-encoded bytes.
        /// </summary>
        private static byte[] GetProtocolSlipPacket(int protocol, int sourceAddress, int targetAddress, int messageType, byte[] dataGram)
        {
            // Interpolating a byte[] prints its type name, not its contents; the hex log in
            // SendDCLinkMessageAsync shows the bytes.
            Logger.Spam($"GetProtocolSlipPacket protocol:{protocol} sourceAddress:{sourceAddress} targetAddress:{targetAddress} messageType:{messageType} dataGram:{dataGram}");

            switch (protocol)
            {
                // DCCP1 frames pass through datagramHack, which rewrites the length bytes before
                // SLIP encoding.
                case CANConstants.PROTOCOL_DCCP1:
                    return SLIPUtil.Encode(datagramHack(new DiveCANLinkMessageDCCP1(sourceAddress, targetAddress, messageType, dataGram)));
                // DCCP2 frames are encoded from their DataGram unchanged.
                case CANConstants.PROTOCOL_DCCP2:
                    return SLIPUtil.Encode(new DiveCANLinkMessageDCCP2(sourceAddress, targetAddress, messageType, dataGram).DataGram);
                // Any unrecognised protocol value falls back to DCCP1 framing, including the
                // length rewrite.
                default:
                    return SLIPUtil.Encode(datagramHack(new DiveCANLinkMessageDCCP1(sourceAddress, targetAddress, messageType, dataGram)));
            }
        }

        /// <summary>
        /// DCC1 message datagram has some offset issue in the datagram lengh position due to some design issue.
        /// The following function is a temporary hack for correcting the offset.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static byte[] datagramHack(DiveCANLinkMessageDCCP1 message)
        {
            // The datagram is copied so that the length rewrite leaves message.DataGram as built.
            byte[] datagram = new byte[message.DataGram.Length];  // do not change value at DataGram which will be identical. Require for download transfer check (done ~ line 225)
            message.DataGram.CopyTo(datagram, 0);

            // The length written is Data.Length + 1. This requires the datagram to be at least 4
            // bytes long; lengths above 65535 lose their high bits in the byte casts.
            var payloadLen = message.Data.Length + 1;
            // Splits the length into a high byte (div) and a low byte (rem). For example, 300 data
            // bytes give 301, so div = 1 and rem = 45.
            var div = payloadLen / 256;
            datagram[3] = (byte)div; // high datagram len value
            var rem = payloadLen - (div*256);
            // The low byte goes to index 2 and the high byte to index 3, so the length is stored
            // low byte first.
            datagram[2] = (byte)rem; // low datagram len value

           // Returns the copy with only indexes 2 and 3 changed; every other byte matches
           // message.DataGram.
           return datagram;

        }
    }
}
