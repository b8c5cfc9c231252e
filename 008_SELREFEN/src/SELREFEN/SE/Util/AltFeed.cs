using System;
using System.Xml;

namespace SELREFEN.SE.Util
{
    /// <summary>
    /// Class for sending SNMP channel commands to an IRD.
    /// </summary>
    public class AltFeed
    {
        /// <summary>
        /// A per-thread static, overwritten by every call on that thread, so GetIrdError and the getters
        /// report on the most recent IRD contacted by the calling thread.
        /// </summary>
        [ThreadStatic]
        private static SELREFEN.SE.SNMP.IrdInterface IrdObject;
        
        /// <summary>
        /// Method that sends a change channel request.
        /// </summary>
        /// <param name="irdIpAddress">String representation of the IRD's IP Address.</param>
        /// <param name="dateTime">String value representation of the date and time that the channel change is requested.</param>
        /// <param name="channel">Integer value of the channel that has been requested.</param>
        /// <param name="permission">Boolean condition as to whether the IRD has permission to change the channel.</param>
        /// <returns>Boolean condition as to whether the change channel request was successful.</returns>
        public static bool RequestChannelChange(string irdIpAddress, string dateTime, int channel, bool permission)
        {
            // A failed connection returns false at once, and its error stays readable through
            // GetIrdError.
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, false);
            if (!IrdObject.WasSuccessful())
                return false;

            IrdObject.Permission = permission;

            // Never read before the parse assigns it, so this starting value has no effect.
            DateTime date = DateTime.MaxValue;
            DateTime datetimeUTC;

            try 
            {
                // The string is parsed with the current culture; any failure lands in the catch
                // and becomes an error message.
                date = DateTime.Parse(dateTime);

                datetimeUTC = DateTime.SpecifyKind(date, DateTimeKind.Utc);
                

                // Only the minimum date, for example "0001-01-01 00:00:00", means change now; any
                // other valid date is refused with an error.
                if (date.CompareTo(DateTime.MinValue) == 0)
                {
                    //change immediately
                    IrdObject.Channel = channel;
                    return IrdObject.WasSuccessful();
                }
                else
                {
                    DateTime datetimeLocal = datetimeUTC.ToLocalTime();
                    //added more robust code as it is possible that someone sends a different datetimecode that
                    //is still valid datetime format (ie; 0/0/0001 0:0:0:0)
                    IrdObject.ErrorInfo = "Functionality not implemented to change channel at " + datetimeLocal.ToString();
                }
            }
            catch
            {
                IrdObject.ErrorInfo = "Invalid date format: " + dateTime;
            }
            return false;
        }

        /// <summary>
        /// Method that sends a change channel request.
        /// </summary>
        /// <param name="irdIpAddress">String representation of the IRD's IP Address.</param>
        /// <param name="dateTime">String value representation of the date and time that the channel change is requested.</param>
        /// <param name="channel">Integer value of the channel that has been requested.</param>
        /// <param name="permission">Boolean condition as to whether the IRD has permission to change the channel.</param>
        /// <returns>Boolean condition as to whether the change channel request was successful.</returns>
        public static bool RequestChannelChange(string irdIpAddress, string ifName, int ifPort, string dateTime, int channel, bool permission)
        {
            // Same rules as the overload above, but this one addresses the IRD through a named
            // interface and port.
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, ifName, ifPort, false, false);
            if (!IrdObject.WasSuccessful())
                return false;

            IrdObject.Permission = permission;

            DateTime date = DateTime.MinValue;
            DateTime datetimeUTC;

            try
            {
                date = DateTime.Parse(dateTime);
                datetimeUTC = DateTime.SpecifyKind(date, DateTimeKind.Utc);

                if (date.CompareTo(DateTime.MinValue) == 0)
                {
                    //change immediately
                    IrdObject.Channel = channel;
                    return IrdObject.WasSuccessful();
                }
                else
                {
                    DateTime datetimeLocal = datetimeUTC.ToLocalTime();
                    //added more robust code as it is possible that someone sends a different datetimecode that
                    //is still valid datetime format (ie; 0/0/0001 0:0:0:0)
                    IrdObject.ErrorInfo = "Functionality not implemented to change channel at " + datetimeLocal.ToString();
                }
            }
            catch 
            {
                IrdObject.ErrorInfo = "Invalid date format: " + dateTime;
            }
            return false;
        }

        /// <summary>
        /// Method returns the ErrorInfo associated with earlier preformed SNMP actions.
        /// </summary>
        public static string GetIrdError()
        {
            // Before any call has been made there is no object, so an empty string stands in for
            // no error.
            if (IrdObject != null)
                return IrdObject.ErrorInfo;

            return string.Empty;
        }

        /// <summary>
        /// Method retrieves the MAC address of the IRD.
        /// </summary>
        public static string GetMacAddress()
        {
            // Throws NullReferenceException if no request or change call has been made yet.
            return IrdObject.MacAddress;
        }

        /// <summary>
        /// Method retrieves the IRD Unit Address.
        /// </summary>
        public static string GetUnitAddress()
        {
            return IrdObject.UnitAddress;
        }

        /// <summary>
        /// Method retrieves the IRD serial number.
        /// </summary>
        public static string GetSerialNumber()
        {
            return IrdObject.SerialNumber;
        }
        /// <summary>
        /// Method that changes the current channel.
        /// </summary>
        /// <param name="irdIpAddress">String representation of the IRD's IP Address</param>
        /// <param name="channel">Integer value of the channel.</param>
        /// <param name="permission">Boolean condition as to whether the IRD has permission to change the channel.</param>
        /// <returns>Boolean condition as to whether the channel change was successful.</returns>
        public static bool ChangeChannel(string irdIpAddress, int channel, bool permission)
        {
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, false);
            if(!IrdObject.WasSuccessful())
                return false;
            
            IrdObject.Permission = permission;
            IrdObject.Channel = channel;

            return IrdObject.WasSuccessful();
        }

        /// <summary>
        /// Method that changes the current channel.
        /// </summary>
        /// <param name="irdIpAddress">String representation of the IRD's IP Address</param>
        /// <param name="channel">Integer value of the channel.</param>
        /// <param name="permission">Boolean condition as to whether the IRD has permission to change the channel.</param>
        /// <returns>Boolean condition as to whether the channel change was successful.</returns>
        public static bool ChangeChannel(string irdIpAddress, string ifName, int ifPort, int channel, bool permission)
        {
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, ifName, ifPort, false, false);
            if (!IrdObject.WasSuccessful())
                return false;

            IrdObject.Permission = permission;
            IrdObject.Channel = channel;

            return IrdObject.WasSuccessful();
        }

        public static int GetCurrentChannel(string irdIpAddress)
        {
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, false);
            // The error state of this read is left on IrdObject, where ResetChannel reads it when
            // the channel is not positive.
            return IrdObject.Channel;
        }

        public static int GetCurrentChannel(string irdIpAddress, string ifName, int ifPort)
        {
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, ifName, ifPort, false, false);
            return IrdObject.Channel;
        }

        /// <summary>
        /// Returns 1 when the channel is already primary or the reset worked, 0 on a failed reset
        /// or read error, and null when the channel is not positive and no error was recorded.
        /// </summary>
        public static int? ResetChannel(string configFile)
        {
            string irdIpAddress = string.Empty;
            int? returnCode = null;
            XmlDocument doc = new XmlDocument();
            // The resolver is cleared so loading the config never fetches external entities or
            // DTDs.
            doc.XmlResolver = null;
            doc.Load(configFile);

            XmlNode node = doc.SelectSingleNode("ANFConfig/IpAddress");
            if (node == null)
            {
                throw new Exception("No IRD IpAddress defined in ANFConfig.");
            }
            else        
                irdIpAddress = node.InnerText;

            // A channel of 0 or less skips the reset and falls through to the error check at the
            // end.
            int curChan = GetCurrentChannel(irdIpAddress);
            if (curChan > 0)
            {
                int primaryChannel = 0;
                XmlNode priChanNode = doc.SelectSingleNode("ANFConfig/PrimaryChannel");
                if (priChanNode != null)
                {
                    primaryChannel = Convert.ToInt32(priChanNode.InnerText);

                    // Returning before the permission lookup means a config with no IRDWriteAccess
                    // still succeeds while the channel already matches.
                    if (curChan == primaryChannel)       //don't reset if curr chan is same as primary                        
                        return 1;
                }                    
                
                // A missing PrimaryChannel node leaves 0, which throws here as well.
                if (primaryChannel < 1)
                {
                    throw new Exception("Invalid Primary Channel in ANFConfig.");
                }

                bool permission = false;
                XmlNode iRDWriteAccessNode = doc.SelectSingleNode("ANFConfig/IRDWriteAccess");
                if (iRDWriteAccessNode == null)
                {
                    throw new Exception("No IRDWriteAccess defined in ANFConfig.");
                }
                // Convert.ToBoolean accepts only "true" or "false" in any case; any other text
                // throws FormatException.
                permission = Convert.ToBoolean(iRDWriteAccessNode.InnerText);

                bool success = ResetChannel(irdIpAddress, permission, primaryChannel);
                if (success)
                    returnCode = 1;
                else
                    returnCode = 0;
            }

            else                
                if(GetIrdError() != string.Empty)
                    returnCode = 0;

            return returnCode; 
        }

        public static bool ResetChannel(string IrdIpAddress, bool permission, int primaryChannel)
        {            
            // Opens a fresh connection to the IRD, replacing the one used for the current channel
            // read.
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(IrdIpAddress, false);
            if (!IrdObject.WasSuccessful())
                return false;

            IrdObject.Permission = permission;
            // The IRD object takes the permission before the channel is set, so the change uses
            // that permission.
            IrdObject.Channel = primaryChannel;

            return IrdObject.WasSuccessful();
        }
        /// <summary>
        /// Sets the IRD channel to the primary channel
        /// </summary>
        /// <param name="irdIpAddress">IRD Ip Address</param>
        /// <param name="ifName">IRD Interface Name</param>
        /// <param name="ifPort">IRD Port</param>
        /// <param name="permission">Bool indicating IRD write permission.</param>
        /// <param name="primaryChannel">From ANFConfig file</param>
        public static bool ResetChannel(string irdIpAddress, string ifName, int ifPort, bool permission, int primaryChannel)
        {
            IrdObject = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, ifName, ifPort, false, false);
            if (!IrdObject.WasSuccessful())
                return false;

            IrdObject.Permission = permission;
            IrdObject.Channel = primaryChannel;

            return IrdObject.WasSuccessful();
        }
    }

    
}
