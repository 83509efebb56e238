/*
 * Checks whether a SIP endpoint answers an OPTIONS request, over UDP or TCP. Initialise must run
 * first: it turns the destination into an IPv4 endpoint and creates the transport client. Each
 * Probe builds a request with a fresh Call-ID and a random From tag, waits up to the configured
 * timeout and accepts only a 200 status line with the same Call-ID echoed back. For UDP, the reply
 * arrives on a callback thread, which stores it in the shared probeResult field and signals
 * receiveDone while Probe waits. For TCP, the connection is kept across probes and restored when
 * it is no longer connected, and the reply is read in chunks until the blank line that ends the
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FluentResults;
using Serilog;
using Velvodex.Core.HealthMonitor.Probes.Model;
using Velvodex.FluentResultsExtensions;

namespace Velvodex.Core.HealthMonitor.Probes.SIP
{
    internal sealed class SipProbeClient : INetworkProbeClient, IDisposable
    {
        private readonly ILogger logger = Log.ForContext<SipProbeClient>();
        /// <summary>
        /// ReceiveCallback signals this event; ProbeUdp resets it before each request and waits on
        /// it with the timeout.
        /// </summary>
        private readonly ManualResetEvent receiveDone = new ManualResetEvent(false);

        /// <summary>
        /// One static generator is shared by all instances and produces the random From tag.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rngCryptoServiceProvider = new();
        /// <summary>
        /// The placeholders are: {0} and {1} the local address and port, {2} the Call-ID, {3} the
        /// uppercase transport, {4} and {5} the remote address and port, {6} the hex tag. With
        /// Content-Length 0, the message ends at the blank line.
        /// </summary>
        private const string SipOptionsRequestMessageTemplate = "OPTIONS sip:{4}:{5};transport={3} SIP/2.0\r\nVia: SIP/2.0/{3} {0}:{1}\r\nMax-Forwards: 70\r\nContact: <sip:test@{0}:{1}>\r\nTo: <sip:test@{4}:{5}>\r\nFrom: <sip:test@{0}:{1};tag={6}>\r\nCall-ID: {2}\r\nCSeq: 1 OPTIONS\r\nUser-Agent: Velvodex.Core.HealthMonitor.SipProbe\r\nContent-Length: 0\r\n\r\n";
        /// <summary>
        /// A blank line ends the SIP headers; with no body, it ends the whole message.
        /// </summary>
        private const string SipMessageDelimiter = "\r\n\r\n";

        /// <summary>
        /// This is written by ProbeTcp, ProbeUdp and the UDP receive callback, and Probe presets it
        /// to a failure before each run.
        /// </summary>
        private Result<NetworkProbeResponseData> probeResult;
        private IPEndPoint remoteEndpoint;
        private int responseTimeoutMilliseconds;
        private SipTransportMode sipTransportMode;
        private TcpClient tcpClient;
        private UdpClient udpClient;
        /// <summary>
        /// This holds the Call-ID of the latest request, which the response must contain.
        /// </summary>
        private string currentSipCallId = string.Empty;

        public Result Initialise(NetworkProbeConfiguration configuration)
        {
            sipTransportMode = configuration.SipTransport;
            var destinationPort = configuration.DestinationUrl.Port;

            // Valid ports are 1 to 65535; Uri.Port gives -1 when the URL has no port and its
            // scheme has no default one.
            if (destinationPort <= 0 || destinationPort > IPEndPoint.MaxPort)
            {
                return Result.Fail(new Error("").CausedBy(new ArgumentException("destinationPort out of range")));
            }

            responseTimeoutMilliseconds = configuration.ResponseTimeoutMilliseconds;

            var nameOrAddress = configuration.DestinationUrl.Host;

            // A literal IP address is used as given; a host name is resolved by DNS and the first
            // IPv4 address that is not the loopback address is taken.
            if (!IPAddress.TryParse(nameOrAddress, out var ip))
            {
                // Get IPv4 address of destination server
                var hostEntry = Dns.GetHostEntry(nameOrAddress);

                foreach (var address in hostEntry.AddressList)
                {
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    if (address.Equals(IPAddress.Loopback))
                    {
                        continue;
                    }

                    ip = address;
                    break;
                }
            }

            logger.Information("Probe {Destination}, IP {IP}:{Port}", nameOrAddress, ip, destinationPort);

            remoteEndpoint = new IPEndPoint(ip, destinationPort);
            // The client is created now, so the first probe reuses it instead of creating one.
            CreateClientIfNotPresent();

            return Result.Ok();
        }

        public Result<NetworkProbeResponseData> Probe()
        {
            logger.Debug("Probe() started");
            // The preset failure is what gets returned if nothing replaces it.
            probeResult = Result.Fail<NetworkProbeResponseData>("Probe failed");

            // Send OPTIONS request and await response
            return sipTransportMode switch
            {
                SipTransportMode.Udp => ProbeUdp(),
                SipTransportMode.Tcp => ProbeTcp(),
                SipTransportMode.Tls => Result.Fail<NetworkProbeResponseData>("Probing in TLS transport mode is not yet supported"),
                _ => Result.Fail<NetworkProbeResponseData>("Unknown transport mode")
            };
        }

        /// <summary>
        /// The response is split into CRLF-separated lines, with empty lines dropped. The status
        /// line is checked first, then the Call-ID line, and a failed check returns at once. For
        /// example, "SIP/2.0 200 OK" with the right Call-ID gives IsSuccessful true, and a 404
        /// gives an Ok result with IsSuccessful false.
        /// </summary>
        internal Result<NetworkProbeResponseData> DecodeAndValidateResponse(string responseMessage, string sipCallId)
        {
            var responseLines = responseMessage.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            var contains200Ok = Contains200Ok(responseLines);

            if (contains200Ok.IsFailed)
            {
                return contains200Ok.ToResult<NetworkProbeResponseData>();
            }

            var containsSipCallId = ContainsSipCallId(responseLines, sipCallId);

            if (containsSipCallId.IsFailed)
            {
                return containsSipCallId.ToResult<NetworkProbeResponseData>();
            }

            return Result.Ok(new NetworkProbeResponseData
            {
                ResponseBody = responseMessage,
                IsSuccessful = contains200Ok.Value && containsSipCallId.Value
            });
        }

        private Result<bool> Contains200Ok(IEnumerable<string> responseLines)
        {
            string statusLine;
            try
            {
                // Single throws InvalidOperationException when there are zero or several status
                // lines, so both cases become a format failure.
                statusLine = responseLines.Single(x => x.StartsWith("SIP/2.0"));
            }
            catch (InvalidOperationException e)
            {
                return Result.Fail<bool>(new Error("SIP response does not comply to message format").CausedBy(e)).LogWarning(logger);
            }

            // Splitting on single spaces, "SIP/2.0 200 OK" gives 3 parts and a "200" part, which
            // means true, while "SIP/2.0 486 Busy Here" gives 4 parts and false. A reason phrase
            // that contains spaces fails the count even when the code is 200.
            var components = statusLine.Split(" ");
            var statusLineComponentsComplete = components.Length.Equals(3);
            var hasOkStatusCode = components.Any(x => x.Equals("200"));
            var valueIs200Ok = statusLineComponentsComplete && hasOkStatusCode;

            return Result.Ok(valueIs200Ok).WithSuccess(new Success("Successfully decoded message").WithMetadata("Is200OK", valueIs200Ok)).LogVerbose(logger);
        }

        private Result<bool> ContainsSipCallId(IEnumerable<string> responseLines, string sipCallId)
        {
            string callIdLine;
            try
            {
                // As with the status line, exactly one Call-ID header is required.
                callIdLine = responseLines.Single(x => x.StartsWith("Call-ID:"));
            }
            catch (InvalidOperationException e)
            {
                return
                    Result.Fail<bool>(new Error("SIP response does not contain exactly one Call ID header").CausedBy(e)).LogWarning(logger);
            }
            // This is a substring test, so the header may carry extra text around the expected ID.
            var hasMatchingCallId = callIdLine.Contains(sipCallId);

            return Result.Ok(hasMatchingCallId).WithSuccess(new Success("Message has Call ID header").WithMetadata("MatchingCallId", hasMatchingCallId)).LogVerbose(logger);
        }

        internal bool CompleteSipMessageReceived(string receivedString)
        {
            // ReSharper disable once InvertIf
            if (ContainsOnlyNewlines(receivedString))
            {
                logger.Debug("Received keep-alive message");
                return false;
            }

            return receivedString.EndsWith(SipMessageDelimiter);
        }

        private static bool ContainsOnlyNewlines(string receivedString)
        {
            // The pattern is anchored at both ends and needs at least one CRLF pair, so any other
            // character makes it fail.
            var newLineRegex = new Regex("^(\\r\\n)+$");
            return newLineRegex.IsMatch(receivedString);
        }

        
        private Result<NetworkProbeResponseData> ProbeUdp()
        {
            try
            {
                // The event is reset so that a signal left over from an earlier probe cannot end
                // this wait at once.
                receiveDone.Reset();
                // After a timeout the client is disposed and set to null, so it may need to be
                // created again here.
                CreateClientIfNotPresent();

                // Receiving starts before the request is sent, so a quick reply cannot arrive
                // while nothing is listening.
                udpClient.BeginReceive(ReceiveCallback, null);
                Send();

                if (!receiveDone.WaitOne(responseTimeoutMilliseconds))
                {
                    // On timeout the socket is closed and dropped, so the next probe gets a fresh
                    // one rather than reading this request's late reply.
                    probeResult = Result.Fail<NetworkProbeResponseData>("probe timeout");
                    CloseAndDisposeClient();
                }

                // Unless the wait timed out, this is the value the callback stored before it
                // signalled the event.
                return probeResult;
            }
            catch (Exception caughtException)
            {
                return Result
                    .Fail<NetworkProbeResponseData>(new Error("Probing failed").CausedBy(caughtException))
                    .LogInformation(logger);
            }
        }
        
        private Result<NetworkProbeResponseData> ProbeTcp()
        {
            try
            {
                // This reconnects when the previous connection was closed, for example by the
                // catch block below after an error.
                var tcpConnectionResult = MaintainTcpConnection();
                
                if (tcpConnectionResult.IsFailed)
                {
                    return tcpConnectionResult.ToResult<NetworkProbeResponseData>();
                }

                var stream = tcpClient.GetStream();
                // With ReadTimeout set, a read that waits too long throws, and the catch below
                // turns that into a failed result.
                stream.ReadTimeout = responseTimeoutMilliseconds;

                // The local endpoint only exists once the client is connected, which
                // MaintainTcpConnection ensures; it fills the Via, Contact and From headers.
                var localEndpoint = (IPEndPoint) tcpClient.Client.LocalEndPoint!;
                var sipRequestMessage = CreateSipOptionsRequestMessage(localEndpoint);
                var sendBuffer = Encoding.ASCII.GetBytes(sipRequestMessage);

                logger.Debug("Now trying to send the probing message");
                stream.Write(sendBuffer, 0, sendBuffer.Length);
                logger.Debug("Probing message written to stream: {request}", sipRequestMessage);

                logger.Debug("Now starting to read response");
                var receivedString = ReadSipMessageToEnd(stream);
                logger.Debug("Received response {response}", receivedString);

                var resultDecodeResponse = DecodeAndValidateResponse(receivedString, currentSipCallId);
                EvaluateAndSetProbeResult(resultDecodeResponse);                
            }
            catch (Exception caughtException)
            {
                // Drop the connection, so that a late response is not read by the next probe
                tcpClient?.Close();
                return Result
                    .Fail<NetworkProbeResponseData>(new Error("Probing failed").CausedBy(caughtException))
                    .LogInformation(logger);
            }
            // EvaluateAndSetProbeResult set this in the try block.
            return probeResult;
        }

        private void EvaluateAndSetProbeResult(Result<NetworkProbeResponseData> resultDecodeResponse)
        {
            // A decode failure and a response that is not 200 or has a mismatched Call-ID both
            // become the same generic failure, and the detailed decode errors are dropped.
            if (resultDecodeResponse.IsFailed || !resultDecodeResponse.Value.IsSuccessful)
            {
                probeResult = Result.Fail<NetworkProbeResponseData>("Received incorrect response");
                return;
            }

            probeResult = resultDecodeResponse;
        }

        private string CreateSipOptionsRequestMessage(IPEndPoint localEndpoint)
        {
            var randomInt = GenerateRandomInteger();
            // Each request gets a new Call-ID made of 32 hex digits, and responses are matched
            // against it.
            currentSipCallId = Guid.NewGuid().ToString("N");

            return string.Format(System.Globalization.CultureInfo.InvariantCulture, SipOptionsRequestMessageTemplate,
                localEndpoint.Address,
                localEndpoint.Port,
                currentSipCallId,
                sipTransportMode.ToString().ToUpperInvariant(),
                remoteEndpoint.Address,
                remoteEndpoint.Port,
                randomInt.ToString("x")); // generate new random integer for every request
        }

        private static UInt32 GenerateRandomInteger()
        {
            var randomData = new byte[4];
            rngCryptoServiceProvider.GetBytes(randomData);
            // Four random bytes make a 32-bit unsigned value; for example 255 is written into the
            // tag as "ff".
            return BitConverter.ToUInt32(randomData, 0);
        }

        private string ReadSipMessageToEnd(NetworkStream stream)
        {
            // Read the SIP compliant response
            var receiveBuffer = new byte[512];
            var stringBuilder = new StringBuilder(512);

            do
            {
                logger.Debug("Reading chunk of response message");
                var receivedBytes = stream.Read(receiveBuffer, 0, receiveBuffer.Length);
                if (receivedBytes == 0)
                {
                    logger.Debug("Connection closed by remote host");
                    break;
                }
                var chunk = Encoding.ASCII.GetString(receiveBuffer, 0, receivedBytes);
                logger.Debug("Received chunk: {Chunk}", chunk);
                stringBuilder.Append(chunk);
            } while (!CompleteSipMessageReceived(stringBuilder.ToString()));

            logger.Debug("Received complete response message");
            
            return stringBuilder.ToString();
        }

        private void CloseAndDisposeClient()
        {
            udpClient?.Close();
            udpClient?.Dispose();
            // The clients are set to null so that CreateClientIfNotPresent builds new ones on the
            // next use.
            udpClient = null!;

            tcpClient?.Close();
            tcpClient?.Dispose();
            tcpClient = null!;
        }
        
        
        private void CreateClientIfNotPresent()
        {
            // Binding to any address with port 0 lets the operating system pick an ephemeral local
            // port.
            var localEndpoint = new IPEndPoint(IPAddress.Any, 0);
            switch (sipTransportMode)
            {
                // The guarded cases must come before the plain ones; otherwise an existing client
                // would be replaced.
                case SipTransportMode.Udp when udpClient is not null:
                    return;
                case SipTransportMode.Tcp when tcpClient is not null:
                    return;
                case SipTransportMode.Udp:
                    logger.Debug("Creating new UDP client");
                    udpClient = new UdpClient(localEndpoint);
                    // Connecting the UDP client sets the default target for Send and limits
                    // received datagrams to that remote endpoint.
                    udpClient.Connect(remoteEndpoint);
                    break;
                case SipTransportMode.Tcp:
                    logger.Debug("Creating new TCP client");
                    // The TCP client is only bound here; MaintainTcpConnection connects it.
                    tcpClient = new TcpClient(localEndpoint);
                    break;
                case SipTransportMode.Tls:
                    throw new NotSupportedException("TLS mode is not yet supported");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private Result MaintainTcpConnection()
        {
            // Connected reports the state as of the last socket operation, so a dropped peer may
            // only show up when a later read or write fails.
            if (tcpClient.Connected)
            {
                logger.Debug("TCP connection is still alive");
                return Result.Ok();
            }

            logger.Debug("TCP connection not established, trying to (re)connect to TCP endpoint {endpoint}",
                         remoteEndpoint);
            try
            {
                // Close possibly stale connection handler
                tcpClient.Close();
                tcpClient = null;

                CreateClientIfNotPresent();

                // Turning off Nagle's algorithm sends the small request right away instead of
                // holding it back.
                tcpClient.NoDelay = true;
                tcpClient.Connect(remoteEndpoint);
            }
            catch (SocketException socketException)
            {
                return Result.Fail(new Error("Not able to connect TCP client to remote host").CausedBy(socketException));
            }
            
            logger.Debug("TCP connection (re)established");
            return Result.Ok();
        }


        private void Send()
        {
            // This reads the local endpoint of the bound UDP socket, which goes into the request
            // headers.
            var localEndpoint = (IPEndPoint) udpClient.Client.LocalEndPoint!;
            var sipRequestMessage = CreateSipOptionsRequestMessage(localEndpoint);
            var sendBuffer = Encoding.ASCII.GetBytes(sipRequestMessage);

            udpClient.Send(sendBuffer, sendBuffer.Length);
        }

        private Result<NetworkProbeResponseData> ReceiveData(IAsyncResult ar)
        {
            try
            {
                var localEndpoint = new IPEndPoint(IPAddress.Any, 0);
                // EndReceive writes the sender's endpoint into the ref argument, and that is what
                // the next log line prints.
                var sipResponseBytes = udpClient.EndReceive(ar, ref localEndpoint);
                var responseMessage =
                    Encoding.ASCII.GetString(sipResponseBytes, 0, sipResponseBytes.Length);

                logger.Debug("Response from {destination}: {responseMessage}", localEndpoint, responseMessage);
                var resultDecodeResponse = DecodeAndValidateResponse(responseMessage, currentSipCallId);

                if (resultDecodeResponse.IsFailed || !resultDecodeResponse.Value.IsSuccessful)
                {
                    return Result.Fail<NetworkProbeResponseData>("Received incorrect response");
                }

                return resultDecodeResponse;
            }
            catch(Exception e)
            {
                return Result.Fail<NetworkProbeResponseData>(new Error("ReceiveData failed").CausedBy(e));
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // This runs on a thread-pool thread. The result is stored before the event is set, so
            // the waiting ProbeUdp reads the new value.
            probeResult = ReceiveData(ar);
            receiveDone.Set();
        }

        #region IDisposable Support

        private bool disposedValue;

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (disposedValue) return;
            if (disposing)
            {
                // dispose managed state (managed objects).
                CloseAndDisposeClient();
                receiveDone?.Dispose();
            }
            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
