/*
 * Receives UDP datagrams, optionally joined to a multicast group, and reassembles them into
 * message files. Packets sharing a message id map to one MessageInfo in msgMap, which owns an open
 * payload file. Each data packet is written into that file at an offset derived from its packet
 * number. Packet 0 carries the message type and packet count. A packet with the last flag closes
 * the file, renames it to .i2m and hands the path to the callback, by default a WCF call to the
 * message processor. Every few thousand packets a cull expires idle messages and forgets old
 * completed ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SELREFEN.I2.WCF;
using SELREFEN.Msg;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Performance;
using SELREFEN.Util.Task;
using DgPacket = SELREFEN.Msg.DgPacket;
using SELREFEN.I2.Util;
using System.Net.Sockets;
using System.Net;
using System.ServiceModel;

namespace SELREFEN.I2.MsgIngester
{
    /// <summary>
    /// Holds the message header in a class so that a null hdrOpt can mean no header packet has been
    /// read yet.
    /// </summary>
    public class MessageHeaderOpt
    {
        public DgPacket.MessageHeader msgHdr;
    }

    /// <summary>
    /// Reassembly state for one message id: pcktCnt stays 0 until the header packet arrives, and
    /// complete is set once the payload file is closed and the entry only waits to be culled.
    /// </summary>
    public class MessageInfo
    {
        public MessageHeaderOpt hdrOpt;
        public string workDir;
        public FileStream payloadStream;
        public uint pcktCnt;
        public DateTime lastPacketTime;
        public bool complete;
        public DateTime completeTime;
    }

    public class PacketIngester : AbstractTask
    {
        /// <summary>
        /// Upper bound on how many msgMap entries one Cull pass examines.
        /// </summary>
        private const int MaxCullCnt = 10;
        private const int SocketRecvBuffSize = 5242880; // 5MB

        /// <summary>Max time packets coming in are spaced apart while reassembling a message.</summary>
        private static readonly TimeSpan MaxTimeBetweenPkts = TimeSpan.FromMinutes(20);

        /// <summary>Max time a completed message is kept before culler removes it.</summary>
        private static readonly TimeSpan CullMsgTimeout = TimeSpan.FromMinutes(5);

        private readonly string workDir;
        private IPAddress ipAddr;
        private IMsgProcessor msgProcessor;
        private IPEndPoint ipEndPoint;
        private UdpClient udpClient;
        /// <summary>
        /// Packets seen since the last cull, compared with PacketCntCullThreshold in ProcessPacket.
        /// </summary>
        private uint packetCnt;

        /// <summary>Linux's IP_ADD_SOURCE_MEMBERSHIP, at level IPPROTO_IP (0).</summary>
        private const int IP_ADD_SOURCE_MEMBERSHIP = 39;

        /// <summary>
        /// Native call used on Unix for the source-specific join; SetLastError lets a failure be
        /// read back as an errno.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int setsockopt(IntPtr socket, int level, int optionName, byte[] optionValue, int optionLength);

        public delegate void OnMessageReceivedEvent(string path);

        /// <summary>
        /// Uses the default callback, which forwards finished files to the message processor over
        /// WCF.
        /// </summary>
        public PacketIngester(string workDir, int port, bool priority)
            : this(workDir, System.Net.IPAddress.Any, port, false, null, priority, null, null)
        {
            OnMessageReceived = DefaultOnMessageRecieved;
        }


        /// <summary>
        /// Delivers finished files to the caller's delegate instead of the message processor, and
        /// does not join a multicast group.
        /// </summary>
        public PacketIngester(string workDir, int port, OnMessageReceivedEvent onMessageRecieved)
            : this(workDir, System.Net.IPAddress.Any, port, false, onMessageRecieved, false, null, null)
        {
        }

        /// <summary>
        /// Creates the working directory up front so payload files can be opened there; nothing
        /// touches the network until Start calls Listen.
        /// </summary>
        public PacketIngester(string workDir, IPAddress ipaddr, int port, bool joinMcastGroup = false, OnMessageReceivedEvent onMessageReceived = null, bool priority = false, IPAddress ifAddr = null, IPAddress srcAddr = null)
        {
            PacketCntCullThreshold = 5120;

            this.workDir = workDir;
            Directory.CreateDirectory(workDir);
            ipAddr = ipaddr;
            IfAddr = ifAddr;
            SrcAddr = srcAddr;

            MulticastPort = port;
            MulticastEnabled = joinMcastGroup;
            OnMessageReceived = onMessageReceived;
            PriorityIngester = priority;
        }

        public uint PacketCntCullThreshold { get; set; }

        /// <summary>This is the delegate that handles recieved messages.</summary>
        public OnMessageReceivedEvent OnMessageReceived { private get; set; }

        public string MulticastAddress
        {
            get { return ipAddr.ToString(); }
            set { ipAddr = IPAddress.Parse(value); }
        }

        public string IfAddress
        {
            get { return IfAddr.ToString(); }
            set { IfAddr = IPAddress.Parse(value); }
        }

        public IPAddress IfAddr { get; set; }

        public string SrcAddress
        {
            get { return SrcAddr.ToString(); }
            set { SrcAddr = IPAddress.Parse(value); }
        }

        public IPAddress SrcAddr { get; set; }

        public int MulticastPort { get; set; }

        public bool MulticastEnabled { get; set; }

        public bool PriorityIngester { get; set; }

        /// <summary>
        /// Keyed by message id. Completed entries stay here for a while so that late packets of the
        /// same id are ignored rather than starting a new file.
        /// </summary>
        private readonly Dictionary<uint, MessageInfo> msgMap = new Dictionary<uint, MessageInfo>();

        #region AbstractTask

        /// <summary>
        /// The socket is bound and receiving starts only after the base start has been signalled.
        /// </summary>
        public override void Start()
        {
            base.Start();
            base.SignalStart();

            Log.Info("Listening on {0}:{1}", ipAddr, MulticastPort);
            Listen(ipAddr, MulticastPort, MulticastEnabled);
        }

        public override void Stop()
        {
            base.Stop();
            if (udpClient != null)
            {
                // Taking the same lock as Receive makes Close wait until a callback that is
                // processing a packet has finished.
                lock (udpClient)
                {
                    udpClient.Close();
                }
            }
            base.SignalStop();
        }

        #endregion

        /// <summary>Binds the UDP socket, joins the multicast group if requested and starts receiving.</summary>
        private void Listen(IPAddress ipaddr, int port, bool joinMcastGroup)
        {
            ipEndPoint = new IPEndPoint(ipaddr, port);
            udpClient = new UdpClient();
            // ReuseAddress is set before Bind so several sockets can bind the same port.
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            
            // for specific interface; Linux hands multicast only to a socket bound to the group (or any address)
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // On Unix a joining socket binds to the group address; otherwise it binds to the
            // interface address when one is set, or to any address.
            IPEndPoint localEP = new IPEndPoint(joinMcastGroup && unix ? ipaddr : IfAddr ?? IPAddress.Any, port);
            udpClient.Client.Bind(localEP);

            if (joinMcastGroup)
            {
                if (IfAddr == null)
                {
                    // The second argument is a time-to-live of 64.
                    udpClient.JoinMulticastGroup(ipaddr, 64);
                }
                else
                {
                    // for specific interface
                    Socket socket = udpClient.Client;
                    if (SrcAddr == null)
                    {
                        // ip_mreq layout: group address in bytes 0 to 3, interface address in
                        // bytes 4 to 7.
                        byte[] membership = new byte[(sizeof(uint) * 2)];
                        ipaddr.GetAddressBytes().CopyTo(membership, 0);
                        IfAddr.GetAddressBytes().CopyTo(membership, 4);
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, membership);
                    }
                    else
                    {
                        byte[] membership = new byte[(sizeof(uint) * 3)];
                        ipaddr.GetAddressBytes().CopyTo(membership, 0);
                        // ip_mreq_source: Windows puts the source before the interface, Linux after it
                        SrcAddr.GetAddressBytes().CopyTo(membership, unix ? 8 : 4);
                        IfAddr.GetAddressBytes().CopyTo(membership, unix ? 4 : 8);
                        if (!unix)
                        {
                            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddSourceMembership, membership);
                        }
                        else if (setsockopt(socket.Handle, 0, IP_ADD_SOURCE_MEMBERSHIP, membership, membership.Length) != 0) // Mono lacks the option
                        {
                            // The errno saved by the native call is reported in the exception.
                            throw new SocketException(Marshal.GetLastWin32Error());
                        }
                    }
                  
                }

            }

            // setting the receive buffer size
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, SocketRecvBuffSize);

            // Receive re-arms BeginReceive after each datagram, so this one call keeps the loop
            // going until stop.
            udpClient.BeginReceive(Receive, null);
        }

        private void Receive(IAsyncResult ar)
        {
            // Once stop has been requested, the callback returns without re-arming, which ends the
            // receive loop.
            if (IsStopCalled) { return; }
            lock (udpClient)
            {
                try
                {
                    // EndReceive also overwrites ipEndPoint with the sender's endpoint.
                    byte[] recv = udpClient.EndReceive(ar, ref ipEndPoint);
                    ProcessPacket(recv);
                }
                catch (Exception ex)
                {
                    // A failure in one packet is logged, and the loop continues with the next
                    // BeginReceive below.
                    Log.Error("unhandled exception: {0}", ex);
                }
                udpClient.BeginReceive(Receive, null);
            }

        }

        private unsafe void ProcessPacket(byte[] buff)
        {
            // The packet header is copied from the start of the buffer and buffOffset is moved
            // past it. What follows is the message header for packet 0, or payload for any other
            // packet.
            int hdrSize = sizeof(DgPacket.PacketHeader);
            int buffOffset = 0;
            bool done = false;

            // Get the packet header
            DgPacket.PacketHeader phdr = new DgPacket.PacketHeader();

            CopyTo((IntPtr)(&phdr), ref buff, ref buffOffset, hdrSize);
            DgPacket.MakeHostByteOrder(ref phdr);

            Log.Debug("received packet {0}:{1}:{2}", phdr.msgId, phdr.segNum, phdr.pktNum);
            try
            {
                var pc = new PerformanceCounterInterface();
                var counterName = string.Format(Config.PerfCtLastMsgIngesterPacketReceived, Name);
                pc.ResetET(counterName, Config.PerfCtI2ClientCategory);
            }
            catch
            {
                // ignore
            }
            // Using this msg id, find the message or create a new one, and add it to our list of msgs (if necessary)
            MessageInfo msgInfo = GetMessageInfo(phdr);
            
            try
            {
                // The time is updated even for completed messages, so a stream of late packets
                // keeps a completed entry from being culled.
                msgInfo.lastPacketTime = DateTime.Now;
                if (msgInfo.complete)
                {
                    Log.Debug("received packet for already completed msg {0}; ignoring", phdr.msgId);
                    return;
                }

                // Bit 0 of flags marks the last packet. It ends the message even if packets were
                // lost, and its own payload is not stored.
                done = (phdr.flags & 1) != 0;
                if (done)
                {
                    // the client only sent us an empty packet with the last flag set--process the message
                    EventLogger.LogEvent(new MessageCompleteEvent(phdr.msgId, false, msgInfo.pcktCnt));
                    ProcessMessage(msgInfo, phdr.msgId, true);
                    return;
                }

                // Actual processing
                if (phdr.pktNum == 0)
                {
                    // Packet 0 yields the message type and packet count. Data packets that arrived
                    // before it were stored anyway, because pcktCnt was still 0 and the bound
                    // check did not apply.
                    ProcessHeaderPacket(msgInfo, buff, ref buffOffset);
                }
                else if (msgInfo.pcktCnt != 0 && phdr.pktNum > msgInfo.pcktCnt)
                {
                    Log.Debug("received packet {0} beyond packet count {1} for msg {2}; ignoring", phdr.pktNum, msgInfo.pcktCnt, phdr.msgId);
                }
                else
                {
                    StorePacketPayload(msgInfo.payloadStream, phdr.pktNum, buff, buffOffset);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("error while processing packet for message {0}; aborting the message: {1}\n{2}", phdr.msgId, ex, ex.StackTrace);
                EventLogger.LogEvent(new MessageCompleteEvent(phdr.msgId, true, msgInfo.pcktCnt));
                // When the last-flag path already ran, ProcessMessage is not called a second time.
                if (!done)
                {
                    Log.Warning("Error '{0}' forced close of {1}", ex.Message, msgInfo.payloadStream.Name);
                    ProcessMessage(msgInfo, phdr.msgId, false);
                }
            }
            finally
            {
                // Post-increment: with the default 5120, the cull runs when the counter reads
                // 5121, i.e. on every 5122nd packet.
                if (packetCnt++ > PacketCntCullThreshold)
                {
                    packetCnt = 0;
                    Cull();
                }

            }
        }

        /// <summary>If rules are not violated, takes what is in buffer and assigns it to msgInfo.hdrOpt.</summary>
        /// <param name="msgInfo">The struct that holds the info of the message.</param>
        /// <param name="buff">The byte array where we can read the message and instantiate msgInfo.hdrOpt.</param>
        /// <param name="buffOffset">The offset of the buffer (between the packet header and where the message actually starts).</param>
        private static unsafe void ProcessHeaderPacket(MessageInfo msgInfo, byte[] buff, ref int buffOffset)
        {
            // The message header is read right after the packet header. A message of any other
            // type is disposed at once, which deletes its file and marks it complete so its later
            // packets are ignored.
            int msgHdrSize = sizeof(DgPacket.MessageHeader);

            // process message header
            msgInfo.hdrOpt = new MessageHeaderOpt();
            fixed (DgPacket.MessageHeader* pmhdr = &msgInfo.hdrOpt.msgHdr)
            {
                CopyTo((IntPtr)pmhdr, ref buff, ref buffOffset, msgHdrSize);
            }
            DgPacket.MakeHostByteOrder(ref msgInfo.hdrOpt.msgHdr);

            if (msgInfo.hdrOpt.msgHdr.msgType != DgPacket.MsgType.MD3_AP_MSG) // this "magic number" is equal to 3...
            {
                DisposeMessageInfo(msgInfo);
                return;
            }

            // process segment header
            int segHdrSize = sizeof(DgPacket.SegmentHeader);
            {
                // The segment header follows the message header, and its pktCount becomes the
                // upper bound for packet numbers.
                DgPacket.SegmentHeader shdr = new DgPacket.SegmentHeader();
                CopyTo((IntPtr)(&shdr), ref buff, ref buffOffset, segHdrSize);
                DgPacket.MakeHostByteOrder(ref shdr);
                msgInfo.pcktCnt = shdr.pktCount;
            }
        }

        private static void StorePacketPayload(Stream stream, uint pktNum, byte[] buff, int buffOffset)
        {
            // The payload is whatever follows the headers, and empty payloads are skipped.
            int length = buff.Length - buffOffset;
            if (length < 1)
            {
                return;
            }
            // Packet n lands at (n - 1) * 1405, e.g. packet 3 at byte 2810, so out-of-order
            // packets still land in place; pktNum 0 never reaches here.
            long dataOffset = (pktNum - 1) * 1405u;
            stream.Seek(dataOffset, SeekOrigin.Begin);
            stream.Write(buff, buffOffset, length);
        }

        private void ProcessMessage(MessageInfo msgInfo, uint msgId, bool success)
        {
            string origI2mFilename = string.Empty;

            //
            // At this point all that remains is to rename msgInfo.payloadFileName to have a .i2m suffix and call the callback.
            //
            try
            {
                // The stream is closed before the rename so the file can be moved; ChangeExtension
                // turns msg-7.payload into msg-7.i2m.
                msgInfo.payloadStream.Close();

                origI2mFilename = Path.ChangeExtension(msgInfo.payloadStream.Name, ".i2m");
                MoveFile(msgInfo.payloadStream.Name, origI2mFilename);
                EventLogger.LogEvent(new FileTransferEvent(origI2mFilename, success, msgId));
                SignalOnMessageRecieved(origI2mFilename);

            }
            catch (Exception ex)
            {
                Log.Warning("error completing processing of message {0}: {1}", msgId, ex);
                EventLogger.LogEvent(new FileTransferEvent(origI2mFilename, false, msgId));
            }
            finally
            {
                // Disposal runs on every path and marks the entry complete. Its delete targets the
                // old .payload name, which no longer exists after a successful move, and
                // File.Delete does not fail on a missing file.
                DisposeMessageInfo(msgInfo);
            }
        }

        private MessageInfo GetMessageInfo(DgPacket.PacketHeader phdr)
        {
            MessageInfo msginfo;
            // Any packet of an unseen id, not only packet 0, creates the entry and its payload
            // file.
            if (!msgMap.TryGetValue(phdr.msgId, out msginfo))
            {
                msginfo = new MessageInfo();
                msgMap[phdr.msgId] = msginfo;
                OpenPayloadFile(msginfo, phdr);
            }
            return msginfo;
        }

        /// <summary>Invokes the message received callback.</summary>
        /// <param name="fname"></param>
        private void SignalOnMessageRecieved(string fname)
        {
            if (OnMessageReceived != null)
            {
                if (OnMessageReceived != null)
                {
                    try
                    {
                        // Exceptions from the callback, including the rethrow in
                        // DefaultOnMessageRecieved, are logged here and not passed on.
                        OnMessageReceived(fname);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("error processing message file {0}: {1}", fname, ex.Message);
                    }
                }
            }
        }

        private void DefaultOnMessageRecieved(string fname)
        {
            try
            {
                // Priority ingesters call ProcessHighPriorityMsg and others call ProcessMsg; the
                // path passed is the .i2m file.
                var mpinf = GetMsgProcessorProxy();
                if (PriorityIngester)
                {
                    Log.Info("ProcessHighPriorityMsg(\"{0}\")", fname);
                    mpinf.ProcessHighPriorityMsg(fname);
                }
                else
                {
                    Log.Info("ProcessMsg(\"{0}\")", fname);
                    mpinf.ProcessMsg(fname);
                }

            }
            catch (Exception)
            {
                // Dropping the cached proxy makes the next message build a fresh channel.
                RemoveMsgProcessorProxy();
                throw;
            }


        }

        private static void DisposeMessageInfo(MessageInfo msgInfo)
        {
            // complete and completeTime are set first, so the entry counts as finished even if
            // closing or deleting the file throws.
            msgInfo.complete = true;
            msgInfo.completeTime = DateTime.Now;
            msgInfo.payloadStream.Close();
            File.Delete(msgInfo.payloadStream.Name);
            msgInfo.payloadStream = null;
            msgInfo.hdrOpt = null;
        }

        private void OpenPayloadFile(MessageInfo msgInfo, DgPacket.PacketHeader phdr)
        {
            var fname = string.Format(@"{0}\msg-{1}.payload", workDir, phdr.msgId);
            msgInfo.payloadStream = new FileStream(fname, FileMode.Create, FileAccess.ReadWrite, FileShare.Read); 
        }

        private static void MoveFile(string src, string dst)
        {
            // File.Move does not overwrite, so an existing .i2m left by an earlier message with
            // the same id is deleted first.
            if (File.Exists(dst))
            {
                File.Delete(dst);
            }
            File.Move(src, dst);
        }

        private static void CopyTo(IntPtr ptr, ref byte[] buf, ref int offset, int cnt)
        {
            // Copies cnt bytes to the struct pointer and advances offset, so successive calls read
            // consecutive headers from one buffer.
            Marshal.Copy(buf, offset, ptr, cnt);
            offset += cnt;
        }

        #region Culling
        /// <summary>Expires idle incomplete messages and removes completed messages idle longer than the cull timeout.</summary>
        /// <remarks>At most MaxCullCnt entries are examined per call.</remarks>
        private void Cull()
        {
            // Only the first MaxCullCnt entries in dictionary order are examined, whether complete
            // or not.
            DateTime now = DateTime.Now;
            uint cnt = 0;
            var cullKeys = new List<uint>();

            foreach (var msginfoSet in msgMap)
            {
                if (++cnt > MaxCullCnt)
                {
                    break;
                }

                var key = msginfoSet.Key;
                var msgInfo = msginfoSet.Value;
                if (msgInfo.complete)
                {
                    // Completed entries are removed once no packet has arrived for CullMsgTimeout,
                    // measured from lastPacketTime.
                    if ((now - msgInfo.lastPacketTime) > CullMsgTimeout)
                    {
                        cullKeys.Add(key);
                    }
                }
                else
                {
                    // msgTimeOut from the header, in seconds, overrides the default idle limit.
                    // For example, 90 allows 90 s between packets, while 0 or a missing header
                    // falls back to MaxTimeBetweenPkts.
                    var allowableWaitTime = (msgInfo.hdrOpt == null || msgInfo.hdrOpt.msgHdr.msgTimeOut == 0)
                        ? MaxTimeBetweenPkts
                        : TimeSpan.FromSeconds(msgInfo.hdrOpt.msgHdr.msgTimeOut);

                    if ((now - msgInfo.lastPacketTime) > allowableWaitTime)
                    {
                        Log.Info("expiring msg {0} after {1} idle time", key, allowableWaitTime);
                        EventLogger.LogEvent(new MessageCompleteEvent(key, true, msgInfo.pcktCnt));
                        // ProcessMessage changes only the MessageInfo and not msgMap, so the
                        // enumeration stays valid. The entry, now complete, is removed by a later
                        // cull.
                        ProcessMessage(msgInfo, key, true); // just process like a normal message with maybe an incomplete payload
                    }
                }
            }

            // Removal is deferred because a Dictionary cannot be modified while it is being
            // enumerated.
            foreach (var key in cullKeys)
            {
                msgMap.Remove(key);
            }
        }
        #endregion

        /// <summary>Use wcf to access a method through the MsgProcessor.</summary>
        /// <returns>The message processor proxy.</returns>
        private IMsgProcessor GetMsgProcessorProxy()
        {
            // The channel is created once and reused until RemoveMsgProcessorProxy clears it.
            if (msgProcessor == null)
            {
                // Factory pattern
                var channelFactory = new ChannelFactory<IMsgProcessor>(new NetTcpBinding(), Config.MsgProcessor.RemotingUri);
                msgProcessor = channelFactory.CreateChannel();

            }

            return msgProcessor;
        }

        private void RemoveMsgProcessorProxy()
        {
            msgProcessor = null;
        }
    }
}
