/*
 * Talks to one networked device over SNMP v2c through a SnmpSharpNet UdpTarget, building each
 * object identifier from a common enterprise prefix, a model group from typeOids and a leaf, all
 * picked by the shared index myDsrIndex. The constructors parse "host[:port]" and open the target.
 * Depending on the overload they then probe which model group answers, take the model from a name,
 * or skip detection. Reads go through GetOidValue and GetRequest with the read community. Writes
 * go through SetOidValue and SetRequest with the write community and only when Permission is true.
 * Every request clears and then fills the shared ErrorInfo string, so callers test WasSuccessful
 * right after the call they care about. SaveMib walks the enterprise subtree into a text file of
 * comma-separated OID, type and value lines, the layout that UpdateMib writes back to the device
 * and VerifyMib compares against it.
 */
namespace SELREFEN.SE.SNMP
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using SnmpSharpNet;
    
    //
    // SE.SNMP.IRDInterface
    //
    // This has three concrete members as well as read-only ones:
    // 
    // Channel, SignalQuality, and EbNo, as well as read-only members 
    // FirmwareVersion, MibVersion and ModelName
    //
    // Models have different OID's - the correct one is selected per model.
    // 
    public class IrdInterface 
    {
        /// <summary>
        /// Every model-specific OID is this prefix plus a group from typeOids plus a leaf. For
        /// index 0 the current channel reads "1.3.6.1.4.1.1166.1." + "621." + "11.6.0" =
        /// "1.3.6.1.4.1.1166.1.621.11.6.0". The trailing dots on the prefix and the group strings
        /// are what let the parts join by plain concatenation.
        /// </summary>
        private const string snmpBaseOid = "1.3.6.1.4.1.1166.1.";
        /// <summary>
        /// A complete OID that Uptime uses as it is, without the prefix. It is the standard MIB-II
        /// system uptime object, so it answers the same whichever model group is selected.
        /// </summary>
        private const string mibSystemUptimeOid = "1.3.6.1.2.1.1.3.0";
        // all DSR models have this oid the same
        private const string channelNumberOid = "3.1.2.0";
        /// <summary>
        /// Channel reads from this leaf but writes to channelNumberOid, so reading and writing the
        /// channel use two different objects.
        /// </summary>
        private const string currChannel = "11.6.0";
        /// <summary>
        /// Shared by both groups; SerialNumber appends it after typeOids[myDsrIndex].
        /// </summary>
        private const string serialNumberOid = "19.3.0";
        // IRD-4520      
        private const string ird4520Oid = "620.";
        private const string ird4520PidAliasingOid = "4.1.5.0";
        private const string ird4520AlarmOid = "7.2.3.0";
        private const string ird4520MainVersOid = "8.2.1.0";
        private const string ird4520EtherVersOid = "8.2.2.0";
        private const string ird4520QualityOid = "11.9.0";
        private const string ird4520PowerOid = "11.10.0";
        private const string ird4520EbNoOid = "11.11.0";
        private const string ird4520PktsOid = "13.1.0";
        private const string ird4520DropsOid = "13.3.0";
        private const string ird4520ModelNameOid = "15.3.0";
        private const string ird4520MacAddrOid = "7.3.4.0";
        private const string ird4520UnitAddrOid = "9.1.1.0";
        private const string ird4520UptimeOid = "9.9.1.0";
        /// <summary>
        /// This applies to the DSR 400/600 products
        /// </summary>
        private const string dsr4xxxOid = "621.";
        private const string dsr4xxxPidAliasingOid = "5.1.2.0";
        private const string dsr4xxxResetIRDOid = "5.1.7";
        private const string dsr4xxxBootVersOid = "9.2.1.0";
        private const string dsr4xxxFirmwareVersOid = "9.2.3.0";
        private const string dsr4xxxUpgradeFirmwareVersOid = "9.2.4.0";
        private const string dsr4xxxQualityOid = "11.8.0";
        private const string dsr4xxxPowerOid = "11.9.0";
        private const string dsr4xxxEbNoOid = "11.10.0";
        private const string dsr4xxxMibVersionOid = "14.2.0";
        private const string dsr4xxxModelNameOid = "14.2.0";
        private const string dsr4xxxMacAddrOid = "7.3.4.0";
        private const string dsr4xxxUnitAddrOid = "9.1.1.0";

        // end of dsr specific OID's.      

        /// <summary>
        /// The ignoreModel flag permits determining the model to get overruled.
        /// The constructor that sets this has to just know what it's
        /// dealing with since the wrong SET will cause a cold reboot
        /// if you set it wrongly.
        /// </summary>
        private bool writePermission, ignoreModel;
        private string errorInfo, macAddress = "", unitAddress = "", serialNumber = "";
        private string irdIpAddress;
        /// <summary>
        /// Index into typeOids and every parallel leaf array: 0 selects the "621." group and 1 the
        /// "620." group. It starts at the field default 0 and is changed by determineIRDModel,
        /// searchForModel and the model-name constructor.
        /// </summary>
        private int myDsrIndex;

        private SnmpSharpNet.UdpTarget agentUdp;

        /// <summary>
        /// Copied into AgentParameters.DisableReplySourceCheck for every request made through
        /// GetRequest and SetRequest. SaveMib builds its own parameters and does not set it.
        /// </summary>
        private bool noReplySourceCheck;

        /// <summary>
        /// This is the member that references the type OID
        /// The average, predominantly used (audience-wise) is at index base Zero;
        /// </summary>
        private string[] typeOids = { dsr4xxxOid, ird4520Oid };
        /// <summary>
        /// These arrays run parallel to typeOids: entry i is the leaf for group typeOids[i].
        /// Supporting another model means adding one entry at the same position in each array, and
        /// to modelNames in the model-name constructor.
        /// </summary>
        private string[] modelOids = { dsr4xxxModelNameOid, ird4520ModelNameOid };
        private string[] firmwareOids = { dsr4xxxFirmwareVersOid, ird4520MainVersOid };
        private string[] signalQualityOids = { dsr4xxxQualityOid, ird4520QualityOid };
        private string[] ebNoOids = { dsr4xxxEbNoOid, ird4520EbNoOid };
        private string[] macAddrOids = { dsr4xxxMacAddrOid, ird4520MacAddrOid };
        private string[] unitAddrOids = { dsr4xxxUnitAddrOid, ird4520UnitAddrOid };


        /// <summary>
        /// Constructor accepting an IP string address
        /// </summary>
        /// <param name="irdIpAddress"></param>
        public IrdInterface(string irdIpAddress, bool setReplySourceCheck = false)
        {
            noReplySourceCheck = setReplySourceCheck;
            // The port defaults to 161 unless the address carries ":port". For example "host:1161"
            // splits into two parts and selects port 1161. A non-numeric port makes
            // Convert.ToInt32 throw out of this constructor.
            string[] result = irdIpAddress.Split(':');
            ErrorInfo = string.Empty;
            IpAddress ip = new IpAddress(result[0]);
            int Port = 161;
            if (result.Length > 1)
                Port = Convert.ToInt32(result[1]);
            // The arguments are a 2000 ms timeout and a retry count of 1. Detection then always
            // runs, sending one GET per group until a group answers without error; a group that
            // does not answer at all costs the full timeout.
            AgentUdp = new UdpTarget(ip, Port, 2000, 1);

            // determine type of receiver and update typeOids with correct type number
            determineIRDModel();
        }

        /// <summary>
        /// Parses the address the same way as the other constructors, but binds the target through
        /// nicName and nicPort. Any failure in parsing, socket setup or detection is caught into
        /// ErrorInfo instead of being thrown. AgentUdp can then remain null; later requests fail
        /// inside the catch blocks of GetRequest, SetRequest or SaveMib and are reported through
        /// ErrorInfo.
        /// </summary>
        public IrdInterface(string irdIpAddress, string nicName, int nicPort, bool noModel, bool setReplySourceCheck = false)
        {
            noReplySourceCheck = setReplySourceCheck;
            // With noModel true no probe is sent and myDsrIndex stays 0. FirmwareVersion,
            // MibVersion and ModelName then return empty text, and EbNo and SignalQuality return
            // -256, all without querying the device.
            ignoreModel = noModel;
            string[] result = irdIpAddress.Split(':');
            ErrorInfo = string.Empty;
            try
            {
                IpAddress ip = new IpAddress(result[0]);
                int Port = 161;
                if (result.Length > 1)
                    Port = Convert.ToInt32(result[1]);
               
                AgentUdp = new UdpTarget(nicName, nicPort, ip, Port, 2000, 1);

                // determine type of receiver and update typeOids with correct type number
                if (!ignoreModel)
                {
                    determineIRDModel();
                }
            }
            catch (Exception ae)
            {
                ErrorInfo = ae.Message;
            }

        }
        /// <summary>
        /// This constructor allows caller to disable the Model determination E.G. if the
        /// device is not accessing known OID's - like a true IRD.
        /// </summary>
        /// <param name="irdIpAddress"></param>
        /// <param name="noModel"></param>
        public IrdInterface(string irdIpAddress, bool noModel, bool setReplySourceCheck = false)
        {
            // Nothing here is caught, so a malformed address or port throws to the caller. Under
            // C# overload rules a two-argument call such as IrdInterface(addr, true) binds to the
            // first constructor as setReplySourceCheck. Reaching noModel takes a third argument or
            // a named argument.
            noReplySourceCheck = setReplySourceCheck;
            ignoreModel = noModel;
            string[] result = irdIpAddress.Split(':');
            ErrorInfo = string.Empty;

            IpAddress ip = new IpAddress(result[0]);
            int Port = 161;
            if (result.Length > 1)
                Port = Convert.ToInt32(result[1]);
            AgentUdp = new UdpTarget(ip, Port, 2000, 1);

            // determine type of receiver and update typeOids with correct type number
            if (!ignoreModel)
            {
                determineIRDModel();
            }

        }



        /// <summary>
        /// This constructor selects the model from the given model name.
        /// </summary>
        /// <param name="irdIpAddress"></param>
        /// <param name="model"></param>
        public IrdInterface(String irdIpAddress, string model, bool setReplySourceCheck = false)
        {
            noReplySourceCheck = setReplySourceCheck;
            // The match strings of the models, in the order of typeOids.
            string[] modelNames = new string[] { "44", "45" };
            string[] result = irdIpAddress.Split(':');
            ErrorInfo = string.Empty;
            IpAddress ip = new IpAddress(result[0]);
            int Port = 161;
            if (result.Length > 1)
                Port = Convert.ToInt32(result[1]);
            AgentUdp = new UdpTarget(ip, Port, 2000, 1);
            // The first match wins, so the order of modelNames decides ties: a name containing
            // both "44" and "45" selects index 0. If no entry matches, myDsrIndex keeps its field
            // default of 0. No probe is sent and ignoreModel stays false, so the caller must name
            // the model correctly.
            for (int ii = 0; ii < modelNames.Length; ii++)
            {
                if (model.Contains(modelNames[ii]))
                {
                    myDsrIndex = ii;
                    break;
                }
            }
            if (myDsrIndex < 0)
            {
                myDsrIndex = 0;
                ErrorInfo = "Unknown DSR Model specified, defaulting to " + modelNames[myDsrIndex];
            }
        }

        // no default constructor
        private IrdInterface()
        {
        }

        // destructor
        ~IrdInterface()
        {
            // AgentUdp can be null when the NIC-bound constructor failed before assigning it,
            // hence the check before closing.
            if(AgentUdp != null)
            {
                AgentUdp.Close();
            }
        }

        #region Start - property members
        /// <summary>
        /// No constructor assigns this and no request reads it; it holds only what a caller stores.
        /// </summary>
        public string IrdIpAddress
        {
            get { return irdIpAddress;}
            set {irdIpAddress = value;}
        }

        public string MacAddress
        {
            get
            {
                // A failed read returns an empty string, which leaves the cache empty, so the next
                // get asks the device again. A No-Such-Instance reply comes back as non-empty text
                // and is cached.
                if (string.IsNullOrEmpty(macAddress))
                {
                    macAddress = GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + macAddrOids[myDsrIndex]);
                }
                return macAddress;
            }
            set
            {
                // Assigning overrides the cached value without contacting the device; assigning an
                // empty string forces a fresh read on the next get.
                macAddress = value;
            }
        }

        public string UnitAddress
        {
            get
            {
                if (string.IsNullOrEmpty(unitAddress))
                {
                    unitAddress = GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + unitAddrOids[myDsrIndex]);

                }
                return unitAddress;
            }
            set
            {
                unitAddress = value;
            }
        }
        public string SerialNumber
        {
            get 
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + serialNumberOid);
                }
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        public string Uptime
        {
            get
            {
                // Read fresh from the device on every get; the setter discards its value.
                return GetStringOidValue(mibSystemUptimeOid);
            }
            set
            {
            }            
        }

        /// <summary>
        /// The SNMP Udp Target object used for
        ///   conversing with the DSH.
        /// </summary>
        private SnmpSharpNet.UdpTarget AgentUdp
        {
            get { return agentUdp; }
            set { agentUdp = value; }
        }
        /// <summary>
        /// Get and Set errorInfo.
        /// </summary>
        public string ErrorInfo
        {
            get { return errorInfo; }
            set { errorInfo = value; }
        }
        /// <summary>
        /// Must be true before SetOidValue, the Channel setter or UpdateMib send anything.
        /// Otherwise each write only sets ErrorInfo to the no-permission message.
        /// </summary>
        public bool Permission
        {
            get { return writePermission; }
            set { writePermission = value; }
        }

        #region Channel 'concrete' member / Get and Set Predicates
        /// <summary>
        /// There is a minor bug (sort of). If you twice consecutively attempt to set the same
        /// value only the first succeeds, the second sets errorInfo (to something which has gone away...)
        /// </summary>
        public int Channel
        {
            // Returns -1 when the read fails (see GetIntOidValue), which looks like a real value,
            // so check WasSuccessful afterwards.
            get { return GetIntOidValue(snmpBaseOid + typeOids[myDsrIndex] + currChannel); }
            set
            {
                // get value and only set it if it's different.
                if (this.Channel != value && WasSuccessful())
                {
                    // Reached only when the read above differs from value and left ErrorInfo
                    // empty. A failed read returns -1, which usually differs, but WasSuccessful
                    // then blocks the write. When the value already matches, nothing is sent and
                    // ErrorInfo keeps the outcome of the read.
                    SetOidValue(snmpBaseOid + typeOids[myDsrIndex] + channelNumberOid, value);
                }
            }
        }

        #endregion Channel 'concrete' member

        #region FirmwareVersion Concrete interface member (Read only)

        public string FirmwareVersion
        {
            get
            {
                // evidence that this model does not contain firmware OID - return empty string.
                if (ignoreModel)
                {
                    return string.Empty;
                }
                else
                {
                    return GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + firmwareOids[myDsrIndex]);
                }
            }

            set
            {
                // The write is refused only by recording a message: nothing is sent and nothing is
                // thrown.
                ErrorInfo = "Set not support!";
            }
        }

        #endregion FirmwareVersion member

        #region MibVersion Concrete interface member (Read only)

        public string MibVersion
        {
            get
            {
                // evidence that this model does not contain firmware OID - return empty string.
                if (ignoreModel)
                {
                    return string.Empty;
                }
                else
                {
                    return GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + "14.2.0");
                }
            }

            set
            {
                ErrorInfo = "Set not support!";
            }
        }

        #endregion MibVersion member

        #region ModelName Concrete interface member (Read only)

        public string ModelName
        {
            get
            {
                // evidence that this model does not contain firmware OID - return empty string.
                if (ignoreModel)
                {
                    return string.Empty;
                }
                else
                {
                    // Composes the same OID that searchForModel probes. SaveMib also reads this
                    // property to name its output file.
                    return GetStringOidValue(snmpBaseOid + typeOids[myDsrIndex] + modelOids[myDsrIndex]);
                }
            }

            set
            {
                ErrorInfo = "Set not support!";
            }
        }

        #endregion ModelName member

        #region EbNo concrete interface property member

        public int EbNo
        {
            get
            {
                // -256 marks "no value". It is returned when ignoreModel is set and when the read
                // leaves ErrorInfo non-empty, replacing the -1 that GetIntOidValue gives on
                // failure. A successfully read -1 passes through unchanged.
                int value = -256; // out of bounds integer value
                if (!ignoreModel)
                {
                    value = GetIntOidValue(snmpBaseOid + typeOids[myDsrIndex] + ebNoOids[myDsrIndex]);
                    // GetOidValue cleared ErrorInfo before the request, so only this read's errors
                    // are tested here.
                    if (ErrorInfo != string.Empty)
                        value = -256;
                }
                else
                {
                    // Unlike the string getters, which return empty text silently, this branch
                    // sets ErrorInfo so that WasSuccessful reports false.
                    ErrorInfo = "Command not allowed.";
                }
                return value;
            }
            set
            {
                ErrorInfo = "Set not support!";
            }
        }

        #endregion EbNo concrete interface property member

        #region SignalQuality concrete interface property

        public int SignalQuality
        {
            get
            {
                // Follows the same pattern as EbNo: -256 when detection was skipped or the read
                // failed, otherwise the device's integer.
                int value = -256;
                if (!ignoreModel)
                {
                    value = GetIntOidValue(snmpBaseOid + typeOids[myDsrIndex] + signalQualityOids[myDsrIndex]);
                    if (ErrorInfo != string.Empty)
                        value = -256;
                }
                else
                {
                    ErrorInfo = "Command not allowed.";
                }
                return value;
            }
            set
            {
                ErrorInfo = "Set not support!";
            }
        }


        #endregion SignalQuality concrete interface property
        #endregion Fin - property members

        /// <summary>
        /// Probes the groups in typeOids order and keeps the first whose model-name read leaves
        /// ErrorInfo empty, so index 0 wins whenever it answers. ErrorInfo is cleared after each
        /// failing probe, so it is empty on return even when no group answered, and the
        /// constructors give no sign of a failed detection.
        /// </summary>
        private void determineIRDModel()
        {
            // this search method will always leave at least one model selected
            myDsrIndex = 0;
            for (int ii = 0; ii < typeOids.Length; ii++)
            {
                searchForModel(ii);
                // ErrorInfo holds only this probe's outcome, because GetOidValue clears it before
                // each request. A reply carrying "SNMP No-Such-Instance" is appended to ErrorInfo
                // by GetStringOidValue, so a device from the other group also counts as a failed
                // probe.
                if (ErrorInfo.Length > 0)
                    ErrorInfo = string.Empty;// no error will corrupt the 'searching'. we only want final results.
                else
                {
                    ErrorInfo = string.Empty;
                    myDsrIndex = ii;
                    break; // break with success
                }
            }
        }

        /// <summary>
        /// Reads the group's model-name OID and marks that group selected. The text read is
        /// discarded; the caller judges success only from ErrorInfo. For example modelIndex 1 reads
        /// prefix + "620." + "15.3.0".
        /// </summary>
        private void searchForModel(int modelIndex)
        {
            string oidPwr = snmpBaseOid + typeOids[modelIndex] + modelOids[modelIndex];
            string result = string.Empty;

            try
            {
                result = GetStringOidValue(oidPwr);
                myDsrIndex = modelIndex;
            }
            catch (Exception xcp)
            {
                // Appends rather than replaces, so any message left by the read is kept in front
                // of this one.
                ErrorInfo = ErrorInfo + " Unable to determine DSR model number " + oidPwr + ", exception " + xcp.ToString();
            }
        }


        /// <summary>
        /// Wraps the value as Integer32 in a one-binding SET PDU. Afterwards ErrorInfo holds
        /// SetRequest's result (it clears the field first) or the permission message. Nothing is
        /// returned, so WasSuccessful is the only success signal.
        /// </summary>
        public void SetOidValue(string oid, int newValue)
        {
            if (Permission)
            {
                try
                {
                    Integer32 int32val = new Integer32(newValue);
                    Oid oidInfo = new Oid(oid);

                    Pdu pdu = new Pdu(PduType.Set);
                    pdu.VbList.Add(oidInfo, int32val);
                    SetRequest(pdu);
                }
                catch (Exception xcp)
                {
                    ErrorInfo = "SetOid() Unknown exception occured: " + xcp.ToString();
                }
            }
            else
            {
                ErrorInfo = "No permission to set values";
            }
        }
        /// <summary>
        /// Sends the text as an OctetString. UpdateMib passes the third comma field here with only
        /// its leading spaces removed.
        /// </summary>
        public void SetOidValue(string oid, string newValue)
        {
            if (Permission)
            {
                try
                {
                    OctetString stringVal = new OctetString(newValue);
                    Oid oidInfo = new Oid(oid);

                    Pdu pdu = new Pdu(PduType.Set);
                    pdu.VbList.Add(oidInfo, stringVal);
                    SetRequest(pdu);
                }
                catch (Exception xcp)
                {
                    ErrorInfo = "SetOid() Unknown exception occured: " + xcp.ToString();
                }
            }
            else
            {
                ErrorInfo = "No permission to set values";
            }
        }
        /// <summary>
        /// The IpAddress goes into the binding as given; UpdateMib parses it from the file before
        /// calling.
        /// </summary>
        public void SetOidValue(string oid, IpAddress newValue)
        {
            if (Permission)
            {
                try
                {
                    Oid oidInfo = new Oid(oid);
                    Pdu pdu = new Pdu(PduType.Set);
                    pdu.VbList.Add(oidInfo, newValue);
                    SetRequest(pdu);
                }
                catch (Exception xcp)
                {
                    ErrorInfo = "SetOid() Unknown exception occured: " + xcp.ToString();
                }
            }
            else
            {
                ErrorInfo = "No permission to set values";
            }
        }

        /// <summary>
        /// Uses SNMP v2c with the write community. Nothing from the reply is kept; a non-zero error
        /// status becomes readable text through SnmpError.ErrorMessage.
        /// </summary>
        private void SetRequest(Pdu pdu)
        {
            SnmpV2Packet result = null;
            try
            {
                ErrorInfo = string.Empty;
                AgentParameters param = new AgentParameters(SnmpVersion.Ver2, new OctetString("private"));
                param.DisableReplySourceCheck = noReplySourceCheck;
                result = this.AgentUdp.Request(pdu, param) as SnmpV2Packet;
                if (result != null)
                {
                    if (result.Pdu.ErrorStatus != 0)
                    {
                        ErrorInfo = "SetRequest(): " + SnmpError.ErrorMessage(result.Pdu.ErrorStatus);
                    }
                }
                else
                {
                    ErrorInfo = "Null result from SetRequest()";
                }
            }
            catch (SnmpAuthenticationException xmpAuthError)
            {
                ErrorInfo = "SetRequest() SnmpAuthenticationException " + xmpAuthError.ToString();
            }
            catch (SnmpDecodingException xmpDecodingError)
            {
                ErrorInfo = "SetRequest() SnmpDecodingException " + xmpDecodingError.ToString();
            }
            catch (SnmpInvalidPduTypeException xmpInvalidPduType)
            {
                ErrorInfo = "SetRequest() SnmpInvalidPduTypeException " + xmpInvalidPduType.ToString();
            }
            catch (SnmpInvalidVersionException xmpInvalidVersion)
            {
                ErrorInfo = "SetRequest() SnmpInvalidVersionException " + xmpInvalidVersion.ToString();
            }
            catch (SnmpNetworkException xmpNetwork)
            {
                ErrorInfo = "SetRequest() SnmpNetworkException " + xmpNetwork.ToString();
            }
            catch (SnmpPrivacyException xmpPrivacy)
            {
                ErrorInfo = "SetRequest() SnmpPrivacyException " + xmpPrivacy.ToString();
            }
            catch (SnmpException xmpException)
            {
                // The specific library exceptions above are caught first so each gets its own
                // prefix; this clause takes any other SnmpException.
                ErrorInfo = "SetRequest() SnmpException " + xmpException.ToString();
            }
            catch (Exception xcp)
            {
                ErrorInfo = "SetRequest() Unknown exception occured: " + xcp.ToString();
            }
        }
        /// <summary>
        /// Returns -1 when GetOidValue yields no packet, which cannot be told apart from a real -1,
        /// so callers check WasSuccessful. Otherwise the first binding's text is parsed through
        /// Integer32's string constructor and converted implicitly to int.
        /// </summary>
        public int GetIntOidValue(string oid)
        {
            SnmpV2Packet result;
            int rv = -1;
            result = GetOidValue(oid);
            if (result != null)
            {
                rv = new Integer32(result.Pdu.VbList[0].Value.ToString());
            }
            return rv;
        }
        /// <summary>
        /// Returns -1 on failure, like GetIntOidValue. The first binding's text goes through
        /// Convert.ToInt64, which throws FormatException on non-numeric text such as a
        /// No-Such-Instance reply.
        /// </summary>
        public Int64 GetInt64OidValue(string oid)
        {
            SnmpV2Packet result;
            Int64 rv = (Int64)(-1);
            result = GetOidValue(oid);
            if (result != null)
            {
                rv = Convert.ToInt64(result.Pdu.VbList[0].Value.ToString());
            }
            return rv;
        }
        /// <summary>
        /// Returns the OID value as a hex string.
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public string GetHexStringOidValue(string oid)
        {
            SnmpV2Packet result;
            OctetString octet = null;
            result = GetOidValue(oid);
            if (result != null)
            {
                // This returns an empty string when there is no reply. An octet string is taken as
                // it is, any other value by its text.
                octet = result.Pdu.VbList[0].Value as OctetString ?? new OctetString(result.Pdu.VbList[0].Value.ToString());
                return octet.ToHexString();
            }
            else
            {
                return string.Empty;
            }
        }
        public IpAddress GetIpAddressOidValue(string oid)
        {
            SnmpV2Packet result = GetOidValue(oid);
            IpAddress ipAddr;
            if (result != null)
            {
                ipAddr = new IpAddress(result.Pdu.VbList[0].Value.ToString());
            }
            else
            {
                ipAddr = new IpAddress("0.0.0.0");
            }
            return ipAddr;
        }
        /// <summary>
        /// In SNMP v2c a missing object still comes back as a packet with error status 0, its
        /// binding carrying an exception value. This text check moves that case into ErrorInfo
        /// while still returning the text, and a failed request returns the empty string.
        /// </summary>
        public string GetStringOidValue(string oid)
        {
            SnmpV2Packet result;
            string rv = string.Empty;
            result = GetOidValue(oid);
            if (result != null)
            {
                rv = result.Pdu.VbList[0].Value.ToString();
                if (rv.Contains("SNMP No-Such-Instance"))
                {
                    ErrorInfo = ErrorInfo + rv;
                }
            }
            return rv;
        }

        /// <summary>
        /// This method does the general work of obtaining an SNMP OID Value.
        /// Callers must remember to assign the value in the ErrorInfo member.
        /// 
        /// This is private to provide default Read-Only Community "public"
        /// </summary>
        /// <param name="oid"></param>
        /// <returns>SnmpV2Packet</returns>
        private SnmpV2Packet GetOidValue(string oid)
        {
            SnmpV2Packet result = null;
            // Clearing first makes each read start clean. Failures in building the PDU land in
            // this method's catch, while network and agent errors are handled inside GetRequest. A
            // null return always comes with a message in ErrorInfo.
            ErrorInfo = string.Empty;
            try
            {
                Pdu pdu = new Pdu(PduType.Get);
                pdu.VbList.Add(oid);
                result = GetRequest(pdu);
            }
            catch (Exception xcp)
            {
                ErrorInfo = "GetOidValue() Unknown exception occured: " + xcp.ToString();
            }
            return result;
        }
        /// <summary>
        /// Packs every OID into a single GET, so the reply's bindings follow the order of the
        /// array. One non-zero agent error status makes the whole result null.
        /// </summary>
        private SnmpV2Packet GetOidValues(string[] oid)
        {
            SnmpV2Packet result = null;
            ErrorInfo = string.Empty;
            try
            {
                Pdu pdu = new Pdu(PduType.Get);
                for (int ii = 0; ii < oid.Length; ii++)
                {
                    pdu.VbList.Add(oid[ii]);
                }
                result = GetRequest(pdu);
            }
            catch (Exception xcp)
            {
                ErrorInfo = "GetOidValues() Unknown exception occured: " + xcp.ToString();
            }
            return result;
        }

        /// <summary>
        /// This method does the general work of obtaining an SNMP OID Value.
        /// Callers must remember to assign the value in the ErrorInfo member.
        /// 
        /// This is private to provide default Read-Only Community "public"
        /// </summary>
        /// <param name="pdu"></param>
        /// <returns>SnmpV2Packet</returns>
        private SnmpV2Packet GetRequest(Pdu pdu)
        {
            SnmpV2Packet result = null;
            try
            {
                ErrorInfo = string.Empty;
                // Reads use SNMP v2c with the read community; writes go through SetRequest with
                // the write community.
                AgentParameters param = new AgentParameters(SnmpVersion.Ver2, new OctetString("public"));
                param.DisableReplySourceCheck = noReplySourceCheck;
                result = this.AgentUdp.Request(pdu, param) as SnmpV2Packet;
                if (result != null)
                {
                    if (result.Pdu.ErrorStatus != 0)
                    {
                        ErrorInfo = "GetRequest(): " + SnmpError.ErrorMessage(result.Pdu.ErrorStatus);
                        // A non-zero error status is turned into null, so callers handle agent
                        // errors the same way as no reply.
                        result = null;
                    }
                }
                else
                {
                    ErrorInfo = "Null result from GetRequest()";
                }
            }
            catch (SnmpAuthenticationException xmpAuthError)
            {
                ErrorInfo = "GetRequest() SnmpAuthenticationException " + xmpAuthError.ToString();
            }
            catch (SnmpDecodingException xmpDecodingError)
            {
                ErrorInfo = "GetRequest() SnmpDecodingException " + xmpDecodingError.ToString();
            }
            catch (SnmpInvalidPduTypeException xmpInvalidPduType)
            {
                ErrorInfo = "GetRequest() SnmpInvalidPduTypeException " + xmpInvalidPduType.ToString();
            }
            catch (SnmpInvalidVersionException xmpInvalidVersion)
            {
                ErrorInfo = "GetRequest() SnmpInvalidVersionException " + xmpInvalidVersion.ToString();
            }
            catch (SnmpNetworkException xmpNetwork)
            {
                ErrorInfo = "GetRequest() SnmpNetworkException " + xmpNetwork.ToString();
            }
            catch (SnmpPrivacyException xmpPrivacy)
            {
                ErrorInfo = "GetRequest() SnmpPrivacyException " + xmpPrivacy.ToString();
            }
            catch (SnmpException xmpException)
            {
                ErrorInfo = "GetRequest() SnmpException " + xmpException.ToString();
            }
            catch (Exception xcp)
            {
                ErrorInfo = "GetRequest() Unknown exception occured: " + xcp.ToString();
            }
            return result;
        }
        /// <summary>
        /// Reflects only the most recent call that cleared and refilled ErrorInfo. Getters that
        /// return early under ignoreModel, such as FirmwareVersion, do not touch it, so an earlier
        /// message can remain.
        /// </summary>
        public bool WasSuccessful()
        {
            bool rv = true;
            if (ErrorInfo.Length > 0) { rv = false; }
            return rv;
        }
        public bool IsValidChannel(int channel)
        {
            // Accepts 1 through 4095; both 0 and 4096 return false.
            if (channel > 0 && channel < 4096)
            {
                return true;
            }
            return false;
        }
        public string GetVersions()
        {
            return "";
        }

        public string GetSignalStats()
        {
            return "";
        }


        #region directory and file processing routines
        public void SaveMib(string directoryPath)
        {
            // The name is ModelName, a dash, then a 16-digit timestamp down to hundredths of a
            // second, all joined to the directory with a backslash. Reading ModelName sends a GET,
            // and with ignoreModel set it is empty, so the name starts with "-".
            string filepath = directoryPath + "\\" + ModelName + "-" + DateTime.Now.ToString("yyyyMMddHHmmssff") + ".savemib";
            // Two saves in the same hundredth of a second would produce the same name;
            // StreamWriter with append false would otherwise overwrite the earlier file.
            if (File.Exists(filepath))
            {
                ErrorInfo = "File " + filepath + " already exists, SaveMib aborted.";
                return;
            }
            StreamWriter sw = new StreamWriter(filepath, false);
            try
            {
                ErrorInfo = string.Empty;
                // These parameters are built without DisableReplySourceCheck, and the walk calls
                // AgentUdp directly instead of going through GetRequest.
                AgentParameters param = new AgentParameters(SnmpVersion.Ver2, new OctetString("public"));
                Pdu pdu = new Pdu(PduType.GetBulk);
                Oid startoid = new Oid("1.3.6.1.4.1.1166.1");
                Oid lastOid = (Oid)startoid.Clone();
                pdu.NonRepeaters = 0;
                // NonRepeaters 0 and MaxRepetitions 5 ask for up to five successors of lastOid per
                // request, so each pass writes up to five lines.
                pdu.MaxRepetitions = 5;
                while (lastOid != null)
                {
                    // Pdu class dynamically updates its request id on
                    // each request, this is why we need to refresh it
                    // here
                    if (pdu.RequestId != 0)
                    {
                        pdu.RequestId += 1;
                    }
                    // Clear Oids from the Pdu class.
                    pdu.VbList.Clear();
                    // Initialize request PDU with the last retrieved Oid
                    pdu.VbList.Add(lastOid);
                    // Make SNMP request
                    SnmpV2Packet result = (SnmpV2Packet)AgentUdp.Request(pdu, param);
                    if (result != null)
                    {
                        // ErrorStatus other then 0 is an error returned by 
                        // the Agent - see SnmpConstants for error definitions
                        if (result.Pdu.ErrorStatus != 0)
                        {
                            // agent reported an error with the request
                            ErrorInfo = "Error in SaveMib(): " + result.Pdu.ErrorStatus;
                            sw.WriteLine(ErrorInfo);
                            sw.Flush();
                            lastOid = null;
                            break;
                        }
                        else
                        {
                            // Walk through returned variable bindings
                            foreach (Vb v in result.Pdu.VbList)
                            {
                                // Check that retrieved Oid is "child" of the root OID
                                // donot use StartsWith
                                if (startoid.IsRootOf(v.Oid))
                                {
                                    // Lines take the form "oid, typename, value", the comma layout
                                    // that UpdateMib and VerifyMib split, trimming leading spaces
                                    // from each field. Each line is flushed at once, so a failure
                                    // part way leaves everything read so far in the file.
                                    sw.WriteLine("{0}, {1}, {2}", v.Oid.ToString(), SnmpConstants.GetTypeName(v.Value.Type), v.Value.ToString());
                                    sw.Flush();
                                    // The end-of-MIB-view binding is written like any other line
                                    // before the walk stops.
                                    if (v.Value.Type == SnmpConstants.SMI_ENDOFMIBVIEW)
                                    {
                                        lastOid = null;
                                        break;
                                    }
                                    else
                                        lastOid = v.Oid;
                                }
                                else
                                {
                                    // we have reached the end of the requested
                                    // MIB tree. Set lastOid to null and exit loop
                                    lastOid = null;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // lastOid is left unchanged here, so the next pass sends the same request
                        // again.
                        sw.WriteLine("No response received from SNMP agent.");
                        ErrorInfo = "No response received from SNMP agent.";
                    }
                }
            }
            catch (Exception xcp)
            {
                // Any exception ends the walk with its text in ErrorInfo; the finally block still
                // closes the file with whatever was written.
                ErrorInfo = xcp.ToString();
            }
            finally
            {
                sw.Dispose();
            }
            return;
        }

        /// <summary>
        /// This method is used to read a filename containing OID's, types, and values,
        /// and sets each value on the device.
        /// 
        /// Information of interest is the OutPut String, not the true return value!
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string UpdateMib(string filename, bool singleStep, int delayTime)
        {
            // Each record is written with SetOidValue, so Permission must be true; otherwise every
            // record is counted as an error carrying the no-permission message.
            System.IO.StreamReader fs;
            string oidLine;
            string[] oidItems = null;
            int  recordIx = 0, goodIx = 0, errIx = 0;
            StringBuilder outStr = new StringBuilder();

            if (!File.Exists(filename))
            {
                ErrorInfo = "File " + filename + " does not exist - UpdateMib() aborted.";
                return ErrorInfo;
            }

            using (fs = new StreamReader(filename))
            {
                while (!fs.EndOfStream)
                {
                    oidItems = null;
                    try
                    {
                        ErrorInfo = string.Empty;
                        // Leading spaces are removed before the '#' test, so "   # note" is
                        // skipped. Blank and comment lines are left through continue before
                        // recordIx is incremented and before the delay, so they count nowhere.
                        oidLine = fs.ReadLine().TrimStart();
                        if (oidLine.Trim().Length < 1 || oidLine[0] == '#')
                        {
                            continue;
                        }

                        // get OID,TYPE,VALUE
                        System.Console.WriteLine("Processing {0}", oidLine);
                        recordIx++;

                        // For example "1.3.6.1.4.1.1166.1.621.3.1.2.0, Integer32, 5" splits into
                        // the OID, " Integer32" and " 5". The type becomes "INTEGER32" and the
                        // value "5". Fields after the third are ignored, so a value containing a
                        // comma keeps only the text before it.
                        oidItems = oidLine.Split(',');
                        // A type other than these three sends nothing. With ErrorInfo still empty,
                        // that record is counted as completed.
                        switch (oidItems[1].ToUpper().TrimStart(' '))
                        {
                            case "INTEGER32":
                                int intValue = new Integer32(oidItems[2].TrimStart(' '));
                                SetOidValue(oidItems[0], intValue);
                                break;
                            case "OCTETSTRING":
                                SetOidValue(oidItems[0], oidItems[2].TrimStart(' '));
                                break;
                            case "IPADDRESS":
                                IpAddress ipValue = new IpAddress(oidItems[2].TrimStart(' '));
                                SetOidValue(oidItems[0], ipValue);
                                break;
                        }
                        // delayTime is in milliseconds and applies after every processed record,
                        // including records whose set failed.
                        Thread.Sleep(delayTime);
                        // In single-step mode any error is shown on the console, and the method
                        // blocks on Console.ReadLine before the next record.
                        if (singleStep)
                        {
                            if (!WasSuccessful())
                            {
                                System.Console.WriteLine(ErrorInfo);
                            }
                            System.Console.WriteLine("\r\nPress enter key to continue.");
                            System.Console.ReadLine();
                        }
                    }
                    catch (Exception xcp)
                    {
                        // A line with fewer than three fields ends up here through an index
                        // exception. The exception text is appended to any message the set already
                        // produced.
                        ErrorInfo = ErrorInfo + " Unknown exception: " + xcp.ToString();
                    }
                    if (!WasSuccessful())
                    {
                        outStr.Append(ErrorInfo);
                        // The detail suffix needs all three fields; a shorter line reports only
                        // the exception text.
                        if (oidItems != null && oidItems.Length > 2)
                            outStr.AppendFormat(", occurred setting {0} to {1} '{2}'\r\n", oidItems[0], oidItems[1], oidItems[2]);
                        ErrorInfo = string.Empty;
                        errIx++;
                    }
                    else
                    {
                        goodIx++;
                    }
                }
            }
            // ErrorInfo receives the collected errors without the totals line and stays empty when
            // every record succeeded. The return value is the errors followed by totals such as
            // "Total Processed: 3, Completed: 2, Errors: 1", and Completed plus Errors normally
            // equals Total.
            if (outStr.Length > 0)
            {
                // place errors (if any) in error info
                ErrorInfo = outStr.ToString();
            }

            // append Totals Summary
            outStr.AppendFormat("Total Processed: {0}, Completed: {1}, Errors: {2}\r\n", recordIx, goodIx, errIx);
            return outStr.ToString();
        }
        /// <summary>
        /// Reads the same OID, type and value lines as UpdateMib but compares each with a fresh GET
        /// instead of writing, so it needs no Permission. Errors and totals are collected and
        /// returned the same way, with Total Verified counting processed records.
        /// </summary>
        public string VerifyMib(string filename)
        {
            System.IO.StreamReader fs;
            string oidLine;
            string[] oidItems = null;
            int recordIx = 0, goodIx = 0, errIx = 0;
            StringBuilder outStr = new StringBuilder();

            if (!File.Exists(filename))
            {
                ErrorInfo = "File " + filename + " does not exist - VerifyMib() aborted.";
                return ErrorInfo;
            }
            // get oid's from file, verify them match local OIDs
            using (fs = new StreamReader(filename))
            {
                while (!fs.EndOfStream)
                {
                    oidItems = null;
                    try
                    {
                        ErrorInfo = string.Empty;
                        oidLine = fs.ReadLine().TrimStart();
                        if (oidLine.Trim().Length < 1 || oidLine[0] == '#')
                        {
                            continue;
                        }
                        // get OID,TYPE,VALUE
                        System.Console.WriteLine("Verifying {0}", oidLine);
                        recordIx++;

                        oidItems = oidLine.Split(',');
                        switch (oidItems[1].ToUpper().TrimStart(' '))
                        {
                            case "INTEGER32":
                                int intValue = new Integer32(oidItems[2].TrimStart(' '));
                                // On a failed read GetIntOidValue returns -1 with the read error
                                // already in ErrorInfo, and any mismatch text is appended after
                                // it. An expected value of -1 then matches, and only the read
                                // error is reported.
                                int intCompare = GetIntOidValue(oidItems[0]);
                                if (intValue != intCompare)
                                    ErrorInfo = ErrorInfo + "ERROR: The Value of " + oidItems[0] + " should be " + intValue + ", is " + intCompare;

                                break;
                            case "OCTETSTRING":
                                string stringTemp = oidItems[2].TrimStart(' ');
                                // The comparison is exact and case-sensitive. A failed read gives
                                // an empty string, and a No-Such-Instance reply also puts its text
                                // into ErrorInfo.
                                string stringCompare = GetStringOidValue(oidItems[0]);
                                if (!stringCompare.Equals(stringTemp))
                                    ErrorInfo = ErrorInfo + "ERROR: The Value of " + oidItems[0] + " should be " + stringTemp + ", is " + stringCompare;
                                break;
                            case "IPADDRESS":
                                IpAddress ipValue = new IpAddress(oidItems[2].TrimStart(' '));
                                IpAddress ipCompare = GetIpAddressOidValue(oidItems[0]);
                                if (!ipCompare.Equals(ipValue))
                                    ErrorInfo = ErrorInfo + "ERROR: The Value of " + oidItems[0] + " should be " + ipValue + ", is " + ipCompare;
                                break;
                        }
                    }
                    catch (Exception xcp)
                    {
                        ErrorInfo = ErrorInfo + " Unknown exception: " + xcp.ToString();
                    }
                    if (!WasSuccessful())
                    {
                        // log Error Info
                        outStr.Append(ErrorInfo);
                        if (oidItems != null && oidItems.Length > 2)
                            outStr.AppendFormat(", occurred verifying {0} as {1} '{2}'\r\n", oidItems[0], oidItems[1], oidItems[2]);
                        ErrorInfo = string.Empty;
                        errIx++;
                    }
                    else
                    {
                        goodIx++;
                    }
                    // A fixed 100 ms pause follows each processed record, including failed ones;
                    // blank and comment lines bypass it through continue.
                    Thread.Sleep(100);
                }
            }
            if (outStr.Length > 0)
            {
                // place errors (if any) in error info
                ErrorInfo = outStr.ToString();
            }

            // append Totals Summary
            outStr.AppendFormat("Total Verified: {0}, Completed: {1}, Errors: {2}\r\n", recordIx, goodIx, errIx);
            return outStr.ToString();
        }

        #endregion directory and file processing routines
    }
}
