/*
 * Implements a TCP client for a reader: commands are framed with a two-byte start marker, a
 * big-endian length, a message id, parameters, an XOR checksum and a CR LF trailer. The socket is
 * used asynchronously, but each public call blocks the caller on a ManualResetEvent until a
 * callback signals it or the timeout expires. Connections are opened lazily by EstablishConnection
 * and closed by Shutdown. State shared between the caller thread and callback threads passes
 * through a StateObject, whose exception fields report a callback's failure, and through
 * receivedData and receivedDataLength, which receive the validated payload. A receive must be
 * armed only after the matching send has completed, and only one request should be outstanding at
 * a time, because the events and receivedData are single instance fields.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using RFID.Properties;
using System.Reflection;

namespace RFID.ReaderComm
{
    // Subsystem of the reader that a message goes to; it selects the frame header
    public enum ReaderSubsystem
    {
        RFID_Module,        // frames start A5 5A
        RFID_Controller,    // frames start B9 9B
        /// <summary>
        /// FormatOutgoingMessage puts the B9 9B header on every value other than RFID_Module, and
        /// HeaderCallback checks the start bytes only for the two framed values; only
        /// SendMessageNoReply sends the bytes without a frame.
        /// </summary>
        SendRawData         // bytes sent as they are, no frame
    }

    // Outcome of one asynchronous send or receive
    public enum ReaderCommExceptionCodes
    {
        /// <summary>
        /// A callback stores one of these codes in StateObject.exception because it cannot throw to
        /// the waiting thread; the waiting method reads the code once the event is signalled and
        /// turns it into an exception. OK is zero, so a fresh StateObject starts out successful.
        /// </summary>
        OK = 0,
        ReaderSocketForciblyClosed,
        SendCallbackException,
        ReceiveCallbackException,
        ReceivedErrorResponse,
        InvalidResponseCode,
        InvalidHeader,
        InvalidResponseSize,
        SocketClosed,
        IncorrectCRC,
        InvalidTrailer
    }

    // State object for reading client data asynchronously
    public class StateObject
    {

        /// <summary>
        /// Chooses which start bytes HeaderCallback requires: A5 5A, B9 9B, or no check for
        /// SendRawData.
        /// </summary>
        public ReaderSubsystem module;
        /// <summary>
        /// The first receive reads exactly these four bytes (two start bytes and two length bytes),
        /// so the frame length is known before the body is requested.
        /// </summary>
        public const int HeaderSize = 4;
        /// <summary>
        /// Upper bound that HeaderCallback accepts for the frame length, so a whole frame always
        /// fits in buffer.
        /// </summary>
        public const int BufferSize = 1000;
        // Client socket
        public Socket workSocket = null;
        /// <summary>
        /// A response opcode is accepted if it equals commandId1 + 1 or commandId2 + 1; for
        /// example, sent id 0x10 expects opcode 0x11. ReceiveCallback overwrites both ids with 0xFE
        /// when the opcode byte is 0xFF.
        /// </summary>
        public int commandId1 = -1;
        public int commandId2 = -1;
        /// <summary>
        /// Total frame length, taken from header bytes 2 and 3; it stays -1 until the header is
        /// read. DoReceiveByte uses it as a plain byte count of 1.
        /// </summary>
        public int messageSize = -1;
        /// <summary>
        /// Grows across partial reads until it reaches HeaderSize.
        /// </summary>
        public int headerBytesRead = 0;
        public byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Counts the bytes after the header (opcode, payload, checksum and trailer);
        /// ReceiveByteCallback uses it instead as a count from offset 0.
        /// </summary>
        public int responseBytesRead = 0;
        /// <summary>
        /// The callback thread writes these three fields before it sets the event, and the waiting
        /// thread reads them only after the wait. exceptionData holds the hex text of an
        /// error-response frame.
        /// </summary>
        public ReaderCommExceptionCodes exception = ReaderCommExceptionCodes.OK;
        public String exceptionMessage = "";
        public object exceptionData = null;

        /// <summary>
        /// Both ids start as the sent id; DoReceive may later change commandId2 to an alternate id.
        /// </summary>
        public StateObject(Socket client, int messageId, ReaderSubsystem module)
        {
            this.exception = ReaderCommExceptionCodes.OK;
            this.workSocket = client;
            this.headerBytesRead = 0;
            this.responseBytesRead = 0;
            this.commandId1 = messageId;
            this.commandId2 = messageId;
            this.module = module;

        }
    }
    /// <summary>
    /// Thrown for send socket errors other than the forcibly-closed code, and by DoSendReceive for
    /// callback failures other than error responses and resets.
    /// </summary>
    public class ReaderCommException : Exception
    {
        public ReaderCommException(string exMessage)
            : base(exMessage)
        {
        }
    }
    /// <summary>
    /// Raised by DoSendReceive when the reader answers with opcode 0xFF or 0xFE and the frame is
    /// not the one frame that maps to BadCommandException.
    /// </summary>
    public class ReaderReceivedErrorResponse : Exception
    {
        public ReaderReceivedErrorResponse(string exMessage)
            : base(exMessage)
        {
        }
    }
    /// <summary>
    /// Raised when a send or receive reports the forcibly-closed socket error code; the socket has
    /// usually been shut down by then.
    /// </summary>
    public class ReaderCommForciblyReset : Exception
    {
        public ReaderCommForciblyReset(string exMessage)
            : base(exMessage)
        {
        }
    }
    /// <summary>
    /// Raised by DoSendReceive for one exact error frame; commandCode is commandId1, which is the
    /// sent id unless the reply's opcode byte was 0xFF, in which case it is 0xFE.
    /// </summary>
    public class BadCommandException : Exception
    {
        public byte commandCode = 0;

        public BadCommandException(string exMessage, byte command)
            : base(exMessage)
        {
            this.commandCode = command;
        }
    }
    /// <summary>
    /// Raised by DoReceive on an opcode mismatch; expectedResponse is commandId1 + 1 truncated to a
    /// byte, receivedResponse is frame byte 4, and response is a hex dump of the bytes read.
    /// </summary>
    public class InvalidResponseException : Exception
    {
        public byte expectedResponse = 0;
        public byte receivedResponse = 0;
        public int responseLength = 0;
        public string response = "";
        public InvalidResponseException(string exMessage, byte expectedResponse, byte receivedResponse, int responseLength, string receivedBuffer)
            : base(exMessage)
        {
            this.expectedResponse = expectedResponse;
            this.receivedResponse = receivedResponse;
            this.responseLength = responseLength;
            this.response = receivedBuffer;
        }
    }

    /// <summary>
    /// Owns one socket at a time and serialises its use through the five events; receivedData
    /// refers to the caller's buffer for the duration of a receive.
    /// </summary>
    public class RFIDReaderComm : IDisposable
    {
        /// <summary>
        /// All timeouts are milliseconds passed to WaitOne; INFINITE_TIMEOUT (-1) makes WaitOne
        /// wait without limit.
        /// </summary>
        private const int DEFAULT_CONNECTION_TIMEOUT = 15000;
        private const int DEFAULT_DISCONNECTION_TIMEOUT = 15000;
        private const int DEFAULT_SEND_TIMEOUT = 5000;
        private const int DEFAULT_RECEIVE_TIMEOUT = 15000;
        private const int DEFAULT_CLEAR_TIMEOUT = 5000;
        private const int DEFAULT_RECEIVE_BYTE_TIMEOUT = 15000;
        public const int INFINITE_TIMEOUT = -1;

        public int ConnectionTimeout { get; set; }
        public int DisconnectionTimeout { get; set; }
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public int ClearStreamTimeout { get; set; }
        public int ReceiveByteTimeout { get; set; }
        /// <summary>
        /// Set false at the start of DoSendReceive, DoReceive and DoReceiveByte; set true at the
        /// successful end of DoSendReceive, on its failure paths, and by every Shutdown.
        /// </summary>
        public bool clearedToSend { get; set; }
        
        private bool disposed = false;
        private Microsoft.Win32.SafeHandles.SafeFileHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false);
        private int port = -1;
        private System.Net.IPAddress ipAddress = null;
        private System.Net.Sockets.Socket client = null;
        /// <summary>
        /// Selects the address family of the socket that EstablishConnection creates; it must match
        /// ipAddress.
        /// </summary>
        private Boolean useIPv6Socket = false;

        // ManualResetEvent instances signal completion.
        private ManualResetEvent connectDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// Set only through CompleteReceive, which skips the Set for a receive whose socket has
        /// been replaced.
        /// </summary>
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        private ManualResetEvent clearDone = new ManualResetEvent(false);
        private ManualResetEvent disconnectDone = new ManualResetEvent(false);
        /// <summary>
        /// Guards creation and replacement of client in EstablishConnection and the
        /// check-then-signal in CompleteReceive.
        /// </summary>
        private object socketAccessLock = new object();
        /// <summary>
        /// Refers to the caller's responseBuffer, not a copy, so ReceiveCallback writes the payload
        /// straight into the caller's array.
        /// </summary>
        public byte[] receivedData = null;
        /// <summary>
        /// Payload length of the last successful receive; DoSendReceive sets it to -1 when a
        /// receive fails.
        /// </summary>
        public int receivedDataLength;

        /// <summary>
        /// Parses the address here, so bad text throws FormatException at construction; no
        /// connection is made until the first request.
        /// </summary>
        public RFIDReaderComm(string sIpAddress, UInt16 iPortNumber)
        {
            this.ipAddress = System.Net.IPAddress.Parse(sIpAddress);
            this.port = iPortNumber;
            this.receivedDataLength = 0;
            this.clearedToSend = true;
            this.ConnectionTimeout = DEFAULT_CONNECTION_TIMEOUT;
            this.DisconnectionTimeout = DEFAULT_DISCONNECTION_TIMEOUT;
            this.SendTimeout = DEFAULT_SEND_TIMEOUT;
            this.ReceiveTimeout = DEFAULT_RECEIVE_TIMEOUT;
            this.ReceiveByteTimeout = DEFAULT_RECEIVE_BYTE_TIMEOUT;
            this.ClearStreamTimeout = DEFAULT_CLEAR_TIMEOUT;
        }

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose returns at once; the flag is set only on the disposing path.
            if (disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here.
                this.handle.Dispose();

                if (this.client != null)
                {
                    // Shuts down both directions before Close only while the socket still reports
                    // itself connected.
                    if (this.client.Connected)
                        this.client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    this.client.Close();
                }
                this.client = null;
                disposed = true;
            }
        }

        /// <summary>
        /// Replaces the endpoint only when the address or port differs, for example a new port on
        /// the same address. Shutdown then closes the old socket, so the next request connects to
        /// the new endpoint with an IPv4 socket.
        /// </summary>
        public void SetIPv4CommLink(string sIPv4Address, UInt16 portNumber)
        {
            System.Net.IPAddress newAddress = System.Net.IPAddress.Parse(sIPv4Address);
            // IPAddress compares by value here, so the same address parsed twice counts as
            // unchanged.
            if ( (!Object.Equals(newAddress, this.ipAddress)) || (this.port != portNumber) )
            {
                this.ipAddress = newAddress;
                this.port = portNumber;
                this.useIPv6Socket = false;
                this.Shutdown();
            }
        }
        /// <summary>
        /// An empty string is ignored. Any other address replaces ipAddress, keeps the port and
        /// always drops the current connection, even when the address is unchanged.
        /// </summary>
        public void SetIPv6Address(string sIPv6Address)
        {
            if (sIPv6Address == "")
                return;

            this.ipAddress = System.Net.IPAddress.Parse(sIPv6Address);
            this.useIPv6Socket = true;
            this.Shutdown();
        }
        /// <summary>
        /// Reuses a connected socket. Otherwise it closes any stale one, creates a socket of the
        /// configured family, starts BeginConnect and blocks up to ConnectionTimeout. The context
        /// text appears only in log output.
        /// </summary>
        private void EstablishConnection(string context)
        {
            try
            {
                // The lock keeps two threads from creating sockets at once and keeps
                // CompleteReceive from judging the socket while it is being replaced.
                lock (this.socketAccessLock)
                {
                    if ((this.client == null) || (!this.client.Connected))
                    {
                        if (this.client != null)
                        {
                            this.Shutdown();
                        }
                        IPEndPoint remoteEP = new IPEndPoint(this.ipAddress, this.port);
                        if (this.useIPv6Socket)
                            this.client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetworkV6, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        else
                            this.client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        // Resets the event before BeginConnect so that a Set left over from an
                        // earlier connect cannot satisfy this wait.
                        connectDone.Reset();
                        this.client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), this.client);
                        // On timeout the half-made socket is closed before the throw, so the next
                        // call starts over with a fresh socket.
                        if (!connectDone.WaitOne(this.ConnectionTimeout))
                        {
                            this.Shutdown();
                            System.Console.WriteLine(context+"(1a): " + RFID.Properties.Resources.MsgConnectTimeout);
                            throw new TimeoutException(RFID.Properties.Resources.MsgConnectTimeout);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Runs for every failure, including the timeout above, which has already shut
                // down; a second Shutdown with a null client only sets clearedToSend. The bare
                // throw keeps the original exception and stack.
                Shutdown();
                System.Console.WriteLine("Connecting: " + ex.ToString());
                throw; 
            }
        }

        /// <summary>
        /// Runs on a callback thread. Failures are only logged and leave connectDone unset, so the
        /// connecting thread learns of them only through its timeout.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
                connectDone.Set();
            }
            catch (ObjectDisposedException odex)
            {
                System.Console.WriteLine(MethodBase.GetCurrentMethod().Name + ": " + odex.Message);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(MethodBase.GetCurrentMethod().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Half-closes sending, asks for a graceful disconnect and waits up to DisconnectionTimeout
        /// whatever the outcome, then closes and drops the socket. Errors are logged, never thrown,
        /// so it can be called from any error path.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (this.client != null)
                {
                    if (this.client.Connected)
                    {
                        // Sends FIN before the disconnect so the reader sees the end of our data.
                        this.client.Shutdown(SocketShutdown.Send);
                        this.disconnectDone.Reset();
                        // false: the socket is not reused after disconnect; it is closed just
                        // below.
                        this.client.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), this.client);
                        this.disconnectDone.WaitOne(this.DisconnectionTimeout);
                    }
                    this.client.Close();
                    System.Console.WriteLine("Shutdown: Socket Closed");
                    this.client = null;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Shutdown: "+e.ToString());
            }

            // Runs even when closing threw, leaving the link marked ready for the next request.
            this.clearedToSend = true;
        }

        /// <summary>
        /// ObjectDisposedException is ignored silently; it arises when Close ran first after the
        /// disconnect wait timed out.
        /// </summary>
        private void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndDisconnect(ar);
                this.disconnectDone.Set();
            }
            catch (ObjectDisposedException)
            { }
            catch (Exception e)
            {
                System.Console.WriteLine(MethodBase.GetCurrentMethod().Name + ": " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the payload length copied into responseBuffer; for example, a reply frame of 12
        /// bytes yields 4.
        /// </summary>
        public int SendMessage(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, byte[] messageData, int dataLength)
        {
            return DoSendReceive(ref responseBuffer, maxResponseLength, moduleType, messageId, messageData, dataLength);
        }
        /// <summary>
        /// Sends a bare 8-byte frame that holds only the message id.
        /// </summary>
        public int SendMessage(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId)
        {
            return DoSendReceive(ref responseBuffer, maxResponseLength, moduleType, messageId, null, 0);
        }
        /// <summary>
        /// Does not wait for a reply, so any answer stays in the socket for a later DoReceive. In
        /// raw mode the first dataLength bytes of messageData are sent unchanged and messageId goes
        /// unused in the bytes.
        /// </summary>
        public void SendMessageNoReply(ReaderSubsystem moduleType, byte messageId, byte[] messageData = null, int dataLength = 0)
        {
            string context = "";
            if (moduleType == ReaderSubsystem.SendRawData)
                context = "DoSendRaw";
            else
                context = "SendMessageNoReply";
            this.EstablishConnection(context);
            StateObject state = new StateObject(this.client, messageId, moduleType);
            if (moduleType == ReaderSubsystem.SendRawData)
            {
                _SendMessage(context, state, dataLength, messageData);
            }
            else
            {
                // For example, dataLength 3 gives an 11-byte frame.
                int messageSize = dataLength + 8;
                byte[] message = new byte[dataLength + 8];
                RFIDReaderComm.FormatOutgoingMessage(message, moduleType, messageId, messageData, dataLength);
                _SendMessage(context, state, messageSize, message);
            }
        }
        /// <summary>
        /// Starts the send, blocks up to SendTimeout for SendCallback, and then turns the
        /// callback's recorded outcome into an exception on the calling thread.
        /// </summary>
        private void _SendMessage(string context, StateObject state, int messageLength, byte[] message)
        {
            // Reset before BeginSend so that only this send's callback can release the wait.
            this.sendDone.Reset();
            try
            {
                this.Send(state, message, messageLength);
            }
            catch (SocketException se)
            {
                int errorcode = se.ErrorCode;
                if (errorcode == 10054) //connection forcibly closed by remote
                {
                    this.Shutdown();
                    System.Console.WriteLine("_SendMessage (0s): Socket forcibly closed.");
                    throw new ReaderCommForciblyReset("_SendMessage: Socket forcibly closed");
                }
                else
                {
                    throw new ReaderCommException("_SendMessage (1s): " + se.Message);
                }
            }
            catch (Exception e)
            {
                // Other failures, such as a null or disposed socket, are wrapped with the context
                // text. Exceptions thrown by the SocketException clause above are not caught here.
                throw new Exception(context + "(2s): " + e.Message);
            }

            // SendCallback sets sendDone on success and on failure alike, so a timeout means the
            // callback did not run in time.
            if (!this.sendDone.WaitOne(this.SendTimeout))
            {
                this.Shutdown();
                System.Console.WriteLine(context + "(3s): " + RFID.Properties.Resources.MsgSendTimeout);
                throw new TimeoutException(RFID.Properties.Resources.MsgSendTimeout);
            }

            // The wait returns normally even for a failed send, so the code recorded by the
            // callback must be checked afterwards.
            if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
            {
                throw new ReaderCommForciblyReset(state.exceptionMessage);
            }
            else if (state.exception != ReaderCommExceptionCodes.OK)
            {
                throw new Exception(context + "(4s): " + state.exceptionMessage);
            }
        }

        private void Send(StateObject state, byte[] data, int dataLength)
        {
            // Begin sending the data to the remote device.
            Socket client = state.workSocket;
            client.BeginSend(data, 0, dataLength, 0, new AsyncCallback(SendCallback), state);
        }

        /// <summary>
        /// Records any EndSend failure in the state and always sets sendDone, so _SendMessage never
        /// waits out its timeout after a failed send.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            
            try
            {
                Socket client = state.workSocket;

                // Complete sending the data to the remote device.
                client.EndSend(ar);
                this.sendDone.Set();
            }
            catch (SocketException se)
            {
                int errorcode = se.ErrorCode;
                if (errorcode == 10054) //connection forcibly closed by remote
                {
                    state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
                }
                else
                {
                    state.exception = ReaderCommExceptionCodes.SendCallbackException;
                }
                state.exceptionMessage = se.ToString();
                this.sendDone.Set();
            }
            catch (Exception ex)
            {
                state.exception = ReaderCommExceptionCodes.SendCallbackException;
                state.exceptionMessage = ex.ToString();
                this.sendDone.Set();
            }
        }

        // Format RFID messages to send to fixed reader as a byte array
        //<<Start characters (2 bytes)>><<Message length (2 bytes)>><<Message id (1 byte)>><<Parameter_1>> ... <<Parameter_n>><<Checksum (1 byte)>><<End characters (2 bytes)>>
        //2 bytes for message start which are "A5 5A" or "B9 9B". These characters do not exist in any other place in the message
        //Message length consists of 2 bytes.
        //Message consists of message id (1 byte) and parameters (n bytes).
        //checksum (1 byte) is calculated by XORing each byte in a raw message starting from the 3rd byte to the last parameter indexed by n. 
        //Hence, the checksum is not included in XOR operation.
        //End characters consists of 2 bytes. They are 0x0D0A
        // Summary
        //total number of bytes sent = ( 4 + 1 + n + 1 + 2 ) = 8 + n bytes. 
        //n can be 0 if there is no parameter . 
        //However, in some commands the remote station sends structured data. 
        //In those cases the contents of the message are explained in the corresponding command definition.
        private int DoSendReceive(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, byte[] messageData, int dataLength)
        {
            // Arms receivedData, sends the frame, then starts the header receive and waits up to
            // ReceiveTimeout before mapping any callback error to an exception.
            this.clearedToSend = false;
            this.EstablishConnection("DoSendReceive");
            this.receivedDataLength = 0;
            // Clears the whole caller buffer so bytes from an earlier reply cannot be mistaken for
            // payload; a null buffer throws here. ReceiveCallback checks the payload against
            // responseBuffer.Length.
            Array.Clear(responseBuffer, 0, responseBuffer.Length);
            this.receivedData = responseBuffer;
            // The state holds the current socket, so CompleteReceive can tell whether this receive
            // belongs to a socket that has since been replaced.
            StateObject state = new StateObject(this.client, messageId, moduleType);
            int messageSize = dataLength + 8;
            byte[] message = new byte[messageSize];
            RFIDReaderComm.FormatOutgoingMessage(message, moduleType, messageId, messageData, dataLength);

            // A failed or timed-out send throws from here before any receive is armed.
            _SendMessage("DoSendReceive", state, messageSize, message);

            // Prepare to receive
            this.receiveDone.Reset();
            // The receive starts only after the send completes; the reply is read through the
            // header callback chain.
            try
            {
                this.Receive(state);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Receive: " + ex.ToString());
                this.Shutdown();
                throw;
            }
            // Wait for receive to complete
            if (!this.receiveDone.WaitOne(this.ReceiveTimeout))
            {
                this.Shutdown();
                this.clearedToSend = true;
                System.Console.WriteLine("DoSendReceive: " + RFID.Properties.Resources.MsgReceiveTimeout);
                throw new TimeoutException(RFID.Properties.Resources.MsgReceiveTimeout);
            }
            // Error mapping: callback failures and resets close the socket first, then every error
            // sets receivedDataLength to -1 and throws an exception type chosen by the code.
            if (state.exception != ReaderCommExceptionCodes.OK)
            {
                if (state.exception == ReaderCommExceptionCodes.ReceiveCallbackException)
                {
                    this.Shutdown();
                    System.Console.WriteLine("DoSendReceive: ReceiveCallbackException");
                }
                if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                {
                    this.Shutdown();
                    System.Console.WriteLine("DoSendReceive: Socket Forcibly Closed");
                }
                this.clearedToSend = true;
                this.receivedDataLength = -1;
                // exceptionData holds the error frame as upper-case hex text; one exact frame
                // becomes BadCommandException, and any other error frame becomes
                // ReaderReceivedErrorResponse.
                if (state.exception == ReaderCommExceptionCodes.ReceivedErrorResponse)
                {
                    if (state.exceptionData != null)
                    {
                        string sExData = (string)state.exceptionData;
                        // BitConverter.ToString already produces upper-case hex separated by
                        // dashes, so the ToUpper call does not change that text.
                        if (sExData.ToUpper() == "B9-9B-00-0A-FE-00-20-F4-0D-0A")
                            throw new BadCommandException(state.exceptionMessage, (byte)state.commandId1);
                        else
                            throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                    }
                    else
                        throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                }
                else if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                    throw new ReaderCommForciblyReset(state.exceptionMessage);
                else
                    throw new ReaderCommException(state.exceptionMessage);
            }
            this.clearedToSend = true;
            return this.receivedDataLength;
        }
        /// <summary>
        /// Waits for one framed reply without sending, for example after SendMessageNoReply. It
        /// does not clear responseBuffer. AltMessageId, when given, adds a second accepted opcode,
        /// AltMessageId + 1.
        /// </summary>
        public int DoReceive(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, short AltMessageId = -1)
        {
            this.clearedToSend = false;
            this.EstablishConnection("DoReceive");
            StateObject state = new StateObject(this.client, messageId, moduleType);
            // -1 means that no alternate id was given, and commandId2 then keeps the sent id.
            if (AltMessageId != -1)
                state.commandId2 = AltMessageId;
            this.receivedDataLength = 0;
            this.receivedData = responseBuffer;

            // Prepare to receive
            this.receiveDone.Reset();
            try
            {
                this.Receive(state);
            }
            catch (Exception ex)
            {
                throw new Exception(MethodBase.GetCurrentMethod().Name + " (1): " + ex.Message);
            }
            // Wait for receive to complete
            if (!this.receiveDone.WaitOne(this.ReceiveTimeout))
            {
                this.Shutdown();
                throw new TimeoutException(MethodBase.GetCurrentMethod().Name + " (2): " + RFID.Properties.Resources.MsgReceiveTimeout);
            }
            if (state.exception != ReaderCommExceptionCodes.OK)
            {
                if (state.exception == ReaderCommExceptionCodes.ReceiveCallbackException)
                {
                    this.Shutdown();
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (3): " + state.exceptionMessage);
                }
                else if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                {
                    this.Shutdown();
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (4): " + state.exceptionMessage);
                }
                else if (state.exception == ReaderCommExceptionCodes.ReceivedErrorResponse)
                {
                    // An error response is only logged; the method then returns
                    // receivedDataLength, which is still 0 because ReceiveCallback copies no
                    // payload from error frames.
                    Console.WriteLine(MethodBase.GetCurrentMethod().Name + " (5): " + state.exceptionMessage);
                }
                else
                {
                    if (state.exception == ReaderCommExceptionCodes.InvalidResponseCode)
                    {
                        // Dumps the header and body bytes read so far, in the same hex form used
                        // for the exception's response text.
                        string data = BitConverter.ToString(state.buffer, 0, (state.responseBytesRead + state.headerBytesRead));
                        Console.WriteLine("Data length: " + (state.responseBytesRead + state.headerBytesRead).ToString());
                        Console.WriteLine("Data: " + data);
                        // Expected opcode is commandId1 + 1 as a byte; for example, id 0x22
                        // expects 0x23, and the received opcode is frame byte 4.
                        throw new InvalidResponseException(state.exceptionMessage, (byte)(state.commandId1 + 1), state.buffer[StateObject.HeaderSize], (state.responseBytesRead + state.headerBytesRead), data);
                    }
                    else
                        throw new Exception(MethodBase.GetCurrentMethod().Name + " (6): " + state.exceptionMessage);
                }
            }
            return this.receivedDataLength;
        }

        /// <summary>
        /// Asks for exactly HeaderSize bytes at offset 0; the callback chain reads the rest once
        /// the length is known.
        /// </summary>
        private void Receive(StateObject state)
        {
            // Receive the response from the remote device.
            Socket client = state.workSocket;
            client.BeginReceive(state.buffer, 0, StateObject.HeaderSize, 0, new AsyncCallback(HeaderCallback), state);
        }

        // Let the caller waiting for this receive go on, shutting the link down first where asked. A receive
        // on a socket that a newer connection has replaced since leaves that connection and its wait alone.
        private void CompleteReceive(StateObject state, bool shutdown)
        {
            // Under the same lock as EstablishConnection, so the socket cannot be swapped between
            // the comparison and the Set.
            lock (this.socketAccessLock)
            {
                // A null client, as after a Shutdown, still lets the Set through, so the waiting
                // caller is released.
                if ((this.client != null) && (this.client != state.workSocket))
                    return;
                // Shutting down before the Set means the waiting thread resumes with the socket
                // already closed.
                if (shutdown)
                    this.Shutdown();
                this.receiveDone.Set();
            }
        }

        /// <summary>
        /// Accumulates the four header bytes, checks the start bytes for the subsystem, reads the
        /// big-endian frame length and then requests the rest of the frame. Every failure ends in
        /// CompleteReceive.
        /// </summary>
        private void HeaderCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;

            try
            {
                Socket client = state.workSocket;
                // EndReceive may return fewer bytes than asked for, and returns 0 when the peer
                // has closed; that 0 reaches the final else branch.
                state.headerBytesRead += client.EndReceive(ar);
                if (state.headerBytesRead == StateObject.HeaderSize)
                {
                    // SendRawData skips both start-byte checks and goes straight to the length.
                    if (state.module == ReaderSubsystem.RFID_Module)
                    {
                        if ((state.buffer[0] != 0xA5) ||
                            (state.buffer[1] != 0x5A))
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidHeader;
                            state.exceptionMessage = String.Format(Resources.FmtInvalidHeaderBytes, state.buffer[0], state.buffer[1]);
                            this.CompleteReceive(state, false);
                            return;
                        }
                    }
                    else if (state.module == ReaderSubsystem.RFID_Controller)
                    {
                        if ((state.buffer[0] != 0xB9) ||
                            (state.buffer[1] != 0x9B))
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidHeader;
                            state.exceptionMessage = String.Format(Resources.FmtInvalidHeaderBytes, state.buffer[0], state.buffer[1]);
                            this.CompleteReceive(state, false);
                            return;
                        }
                    }
                    // Big-endian length of the whole frame; for example, bytes 0x00 0x0A give 10,
                    // of which 6 remain after the header.
                    state.messageSize = (state.buffer[2] * 256) + state.buffer[3];
                    // Fewer than 8 bytes cannot hold the opcode, checksum and trailer, and more
                    // than BufferSize would overrun buffer.
                    if ((state.messageSize < 8) || (state.messageSize > StateObject.BufferSize))
                    {
                        state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                        state.exceptionMessage = String.Format(Resources.FmtIncorrectMsgSize,
                                    state.messageSize, StateObject.HeaderSize);
                        this.CompleteReceive(state, false);
                        return;
                    }
                    // Reads the body into buffer just after the header, so buffer ends up holding
                    // the whole frame from index 0.
                    client.BeginReceive(state.buffer, StateObject.HeaderSize, (state.messageSize - StateObject.HeaderSize), 0, new AsyncCallback(ReceiveCallback), state);
                }
                else if ((state.headerBytesRead > 0) && (state.headerBytesRead < StateObject.HeaderSize))
                {
                    // For example, after 3 header bytes only 1 more is requested, at offset 3.
                    int bytesRemaining = StateObject.HeaderSize - state.headerBytesRead;
                    client.BeginReceive(state.buffer, state.headerBytesRead, bytesRemaining, 0, new AsyncCallback(HeaderCallback), state);
                }
                else
                {
                    // Reached when EndReceive returned 0 on the first read, meaning the connection
                    // closed before any header byte arrived.
                    state.exception = ReaderCommExceptionCodes.InvalidHeader;
                    state.exceptionMessage = String.Format( Resources.FmtIncorrectHeader,
                                            state.headerBytesRead, state.buffer[0], state.buffer[1], state.buffer[2], state.buffer[3]);
                    this.CompleteReceive(state, false);
                }
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed under the pending receive, for example by Shutdown after a
                // timeout. The waiter is released with the link shut down, unless a newer socket
                // has taken its place.
                state.exception = ReaderCommExceptionCodes.SocketClosed;
                state.exceptionMessage = RFID.Properties.Resources.MsgConnectionClosed;
                this.CompleteReceive(state, true);
            }
            catch (SocketException se)
            {
                int errorcode = se.ErrorCode;
                // Same forcibly-closed error code as in _SendMessage; it is mapped to
                // ReaderSocketForciblyClosed and the link is shut down.
                if (errorcode == 10054)
                {
                    state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
                }
                else
                {
                    state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                }
                state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtSocketExCode,errorcode) 
                                            + Environment.NewLine + se.ToString();
                this.CompleteReceive(state, true);
            }
            catch (Exception ex)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = ex.ToString();
                this.CompleteReceive(state, false);
            }
        }

        /// <summary>
        /// Accumulates the body, then validates it in order: trailer, error opcode, expected
        /// opcode, checksum and caller buffer size. Only a frame that passes every check has its
        /// payload copied into receivedData.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            try
            {
                Socket client = state.workSocket;
                // Read data from the remote device.
                state.responseBytesRead += client.EndReceive(ar);
                // Once the opcode byte has arrived, an 0xFF opcode sets both ids to 0xFE, so any
                // id reported for this frame afterwards, such as BadCommandException.commandCode,
                // is 0xFE.
                if (state.responseBytesRead > 0)
                {
                    if (state.buffer[StateObject.HeaderSize] == 0xFF)
                    {
                        state.commandId1 = 0xFE;
                        state.commandId2 = 0xFE;
                    }
                }

                //Make sure the whole datagram is given to the callback
                //Assume all messages to be less the buffer size
                if ((StateObject.HeaderSize + state.responseBytesRead) == state.messageSize)
                {
                    // Checks the last two frame bytes; for a 10-byte frame these are indexes 8 and
                    // 9.
                    if ((state.buffer[(StateObject.HeaderSize + state.responseBytesRead) - 2] == 0x0D) && (state.buffer[(StateObject.HeaderSize + state.responseBytesRead) - 1] == 0x0A))
                    {
                        if ((state.messageSize - StateObject.HeaderSize) != state.responseBytesRead)
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                            state.exceptionMessage = String.Format(Resources.FmtIncorrectMsgSize,
                                        state.messageSize, (state.responseBytesRead + StateObject.HeaderSize));
                        }
                        else if ((state.buffer[StateObject.HeaderSize] == 0xFF) || (state.buffer[StateObject.HeaderSize] == 0xFE))
                        {
                            //error response from reader
                            state.exception = ReaderCommExceptionCodes.ReceivedErrorResponse;
                            // exceptionData carries the same hex text that DoSendReceive compares
                            // against its exact error frame. The dump length is header byte 3, the
                            // low byte of the frame length.
                            state.exceptionMessage = Resources.MsgErrorResponse + BitConverter.ToString(state.buffer, 0, state.buffer[3]);
                            state.exceptionData = BitConverter.ToString(state.buffer, 0, state.buffer[3]);
                        }
                        else if ( (state.buffer[StateObject.HeaderSize] != (state.commandId1 + 1)) &&
                                  (state.buffer[StateObject.HeaderSize] != (state.commandId2 + 1)) )
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidResponseCode;
                            state.exceptionMessage = String.Format(Resources.FmtIncorrectResponseId,
                                        (state.commandId1+1), state.buffer[StateObject.HeaderSize]);
                        }
                        else if ( CalculateCheckSum(state.buffer,
                                                    state.messageSize-8)
                                    != state.buffer[(StateObject.HeaderSize+state.responseBytesRead)-3] )
                        {
                            //Checksum did not match
                            state.exception = ReaderCommExceptionCodes.IncorrectCRC;
                            // Reached when the XOR of bytes 2 through messageSize - 4 differs from
                            // the byte at messageSize - 3. For example, a 10-byte frame XORs
                            // indexes 2 to 6 and compares the result with index 7.
                            state.exceptionMessage = Resources.MsgChecksumError+state.responseBytesRead.ToString()+" "+
                                                        state.buffer[2].ToString()+" "+
                                                        state.buffer[3].ToString()+" "+
                                                        CalculateCheckSum(state.buffer, state.messageSize - 8).ToString()+" "+
                                                        state.buffer[(StateObject.HeaderSize + state.responseBytesRead) - 3].ToString();
                        }
                        else if ((this.receivedData == null) ||
                                 (((StateObject.HeaderSize + state.responseBytesRead) - 8) > this.receivedData.Length))
                        {
                            // Fails when no caller buffer is set or the payload would not fit; the
                            // message reports the buffer length plus 8 as the largest frame
                            // allowed.
                            state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                            state.exceptionMessage = String.Format(Resources.FmtIncorrectMsgSize,
                                        state.messageSize, ((this.receivedData == null) ? 0 : this.receivedData.Length) + 8);
                        }
                        else
                        {
                            //Everything else fine
                            for (int messageIndex = 0; messageIndex < ((StateObject.HeaderSize + state.responseBytesRead) - 8); messageIndex++)
                            {
                                // The payload starts at index 5, after the header and opcode, and
                                // is messageSize - 8 bytes long; a 10-byte frame yields indexes 5
                                // and 6.
                                this.receivedData[messageIndex] = state.buffer[messageIndex + 5];
                            }
                            this.receivedDataLength = (StateObject.HeaderSize + state.responseBytesRead) - 8;
                            // When the reply matched only the alternate id and carries exactly one
                            // byte, that byte is overwritten with 0xAB. For example, ids 0x30 and
                            // 0x40 with a one-byte reply under opcode 0x41 store 0xAB.
                            if ( (state.commandId1 != state.commandId2) && (this.receivedDataLength == 1) &&
                                 (state.buffer[StateObject.HeaderSize] == state.commandId2 + 1) )
                                this.receivedData[0] = 0xAB;
                        }
                    }
                    else
                    {
                        // The frame reached its full length but did not end in 0D 0A; the two
                        // bytes found go into the message.
                        state.exception = ReaderCommExceptionCodes.InvalidTrailer;
                        state.exceptionMessage = String.Format(Resources.FmtIncorrectTrailer,
                            state.buffer[(StateObject.HeaderSize + state.responseBytesRead) - 2], state.buffer[(StateObject.HeaderSize + state.responseBytesRead) - 1]);
                    }
                    //let the waiting caller know the receive has completed
                    this.CompleteReceive(state, false);
                }
                else if ((state.responseBytesRead > 0) && (StateObject.HeaderSize + state.responseBytesRead) < state.messageSize)
                {
                    // Requests exactly the bytes still missing, placed after those already read,
                    // so a frame split across several reads is rebuilt in order.
                    int bytesRemaining = (state.messageSize - StateObject.HeaderSize) - state.responseBytesRead;
                    client.BeginReceive(state.buffer, StateObject.HeaderSize + state.responseBytesRead, bytesRemaining, 0, new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    //There was some problem
                    state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                    // Reached when EndReceive returned 0 before any body byte arrived, that is,
                    // the peer closed mid-frame.
                    state.exceptionMessage = String.Format(Resources.FmtIncorrectRcvdByteCount,
                            state.messageSize, (StateObject.HeaderSize + state.responseBytesRead), BitConverter.ToString(state.buffer, 0, StateObject.HeaderSize + state.responseBytesRead));
                    this.CompleteReceive(state, false);
                }
            }
            catch (SocketException se)
            {
                int errorcode = se.ErrorCode;
                if (errorcode == 10054)
                {
                    state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
                }
                else
                {
                    state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                }
                state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtSocketExCode,errorcode)
                                            + Environment.NewLine + se.ToString();
                this.CompleteReceive(state, true);
            }
            catch (Exception ex)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = ex.ToString();
                this.CompleteReceive(state, false);
            }
        }
        /// <summary>
        /// Reads one unframed byte into responseBuffer, waiting up to ReceiveByteTimeout, and
        /// returns how many bytes were stored.
        /// </summary>
        public int DoReceiveByte(ref byte[] responseBuffer, int maxResponseLength)
        {
            this.clearedToSend = false;
            this.EstablishConnection("ReceiveByte");
            StateObject state = new StateObject(this.client, 0, ReaderSubsystem.SendRawData);
            // Sets the byte count that ReceiveByteCallback requires before it copies.
            state.messageSize = 1;
            this.receivedDataLength = 0;
            this.receivedData = responseBuffer;

            // Prepare to receive
            this.receiveDone.Reset();
            try
            {
                this.ReceiveByte(state);
            }
            catch (Exception ex)
            {
                throw new Exception(MethodBase.GetCurrentMethod().Name + " (1): " + ex.Message);
            }
            // Wait for receive to complete
            if (!this.receiveDone.WaitOne(this.ReceiveByteTimeout))
            {
                this.Shutdown();
                throw new TimeoutException(MethodBase.GetCurrentMethod().Name + " (2): " + RFID.Properties.Resources.MsgReceiveTimeout);
            }
            if (state.exception != ReaderCommExceptionCodes.OK)
            {
                if (state.exception == ReaderCommExceptionCodes.ReceiveCallbackException)
                {
                    this.Shutdown();
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (3): " + state.exceptionMessage);
                }
                else if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                {
                    this.Shutdown();
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (4): " + state.exceptionMessage);
                }
                else if (state.exception == ReaderCommExceptionCodes.ReceivedErrorResponse)
                {
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (5): " + state.exceptionMessage);
                }
                else
                {
                    this.receivedDataLength = -1;
                    throw new Exception(MethodBase.GetCurrentMethod().Name + " (6): " + state.exceptionMessage);
                }
            }
            return this.receivedDataLength;
        }


        /// <summary>
        /// Requests a single byte at offset 0 with no header or frame checks.
        /// </summary>
        private void ReceiveByte(StateObject state)
        {
            // Receive the response from the remote device.
            Socket client = state.workSocket;
            client.BeginReceive(state.buffer, 0, 1, 0, new AsyncCallback(ReceiveByteCallback), state);
        }
        private void ReceiveByteCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;

            try
            {
                Socket client = state.workSocket;
                // Read data from the remote device.
                state.responseBytesRead += client.EndReceive(ar);
                // EndReceive returns 0 when the peer has closed, and that takes the else branch.
                // Otherwise the one byte received is copied to receivedData from index 0.
                if (state.responseBytesRead >= state.messageSize)
                {
                    for (int x = 0; x < state.responseBytesRead; x++)
                    {
                        this.receivedData[x] = state.buffer[x];
                    }
                    this.receivedDataLength = state.responseBytesRead;
                    this.CompleteReceive(state, false);
                }
                else //There was some problem
                {
                    state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                    state.exceptionMessage = String.Format(Resources.FmtIncorrectRcvdByteCount,
                            state.messageSize, (StateObject.HeaderSize + state.responseBytesRead), BitConverter.ToString(state.buffer, 0, StateObject.HeaderSize + state.responseBytesRead));
                    this.CompleteReceive(state, false);
                }
            }
            catch (Exception ex)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = ex.ToString();
                this.CompleteReceive(state, false);
            }
        }
        /// <summary>
        /// Reads and prints whatever bytes arrive until ClearStreamTimeout passes, then closes the
        /// socket. It opens no connection first, so with no client the receive fails, the failure
        /// is logged, and the full timeout still elapses.
        /// </summary>
        public void ClearBufferedInput()
        {
            this.DoClearBuffer();
        }
        private void DoClearBuffer()
        {
            StateObject state = new StateObject(this.client, 0, ReaderSubsystem.RFID_Controller);

            this.clearDone.Reset();
            try
            {
                int messageSize = 32;
                client.BeginReceive(state.buffer, 0, messageSize, 0, new AsyncCallback(ClearBufferCallback), state);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(MethodBase.GetCurrentMethod().Name + ": " + e.ToString());
            }
            // clearDone is set only when a callback throws, so this wait usually runs the full
            // timeout; its result is ignored.
            this.clearDone.WaitOne(this.ClearStreamTimeout);
            // Closing the socket makes the still-pending receive fail with an exception, whose
            // callback sets clearDone after the wait is over.
            this.Shutdown();
        }
        private void ClearBufferCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            try
            {
                Socket client = state.workSocket;
                // Read data from the remote device.
                state.responseBytesRead = client.EndReceive(ar);
                // Each batch of up to 32 bytes is printed and another read is armed; a 0-byte read
                // means the peer closed, and the chain stops without signalling.
                if (state.responseBytesRead > 0)
                {
                    Console.WriteLine(BitConverter.ToString(state.buffer, 0, state.responseBytesRead) + Environment.NewLine);
                    int messageSize = 32;
                    client.BeginReceive(state.buffer, 0, messageSize, 0, new AsyncCallback(ClearBufferCallback), state);
                }
            }
            catch (Exception ex)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = ex.ToString();
                clearDone.Set();
            }
        }
        /// <summary>
        /// message must be dataLength + 8 bytes long; messageData is read only for its first
        /// dataLength bytes and may be null when dataLength is 0.
        /// </summary>
        private static void FormatOutgoingMessage(byte[] message, ReaderSubsystem module, byte messageId, byte[] messageData, int dataLength)
        {
            int messageSize = dataLength + 8;
            if (module == ReaderSubsystem.RFID_Module)
            {
                message[0] = 0xA5;
                message[1] = 0x5A;
            }
            else
            {
                message[0] = 0xB9;
                message[1] = 0x9B;
            }
            // Big-endian frame length; for example, dataLength 2 gives 10, stored as 0x00 0x0A.
            message[2] = (byte)(messageSize / 256);
            message[3] = (byte)(messageSize % 256);
            message[4] = messageId;
            for (int messageIndex = 0; messageIndex < dataLength; messageIndex++)
            {
                message[messageIndex + 5] = messageData[messageIndex];
            }
            // Computed after bytes 2 through dataLength + 4 are filled; the checksum slot itself
            // is excluded, and ReceiveCallback uses the same routine to check incoming frames.
            message[dataLength + 5] = RFIDReaderComm.CalculateCheckSum(message, dataLength);
            message[dataLength + 6] = 0x0D;
            message[dataLength + 7] = 0x0A;
        }
        /// <summary>
        /// XORs content from index 2 through dataSize + 4 inclusive, covering the length bytes, the
        /// id and the parameters; for example, dataSize 0 XORs only indexes 2, 3 and 4.
        /// </summary>
        private static Byte CalculateCheckSum(Byte[] content, int dataSize)
        {
            Byte checksum = 0x00;
            for (int i = 2; i < dataSize + 5; i++)
            {
                checksum ^= content[i];
            }
            return checksum;
        }
    }
}
