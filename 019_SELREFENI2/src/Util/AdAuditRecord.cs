/*
 * Reports ad playback results by reading the stored AdAudit record for a playlist through the data
 * access layer. LogEvent turns that record and the outcome into a PlaylistAdEvent for the event
 * logger, and IsACopySplit checks the record's Type text.
 */
using System;
using System.Globalization;
using System.Xml;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.Util;

namespace SELREFEN.I2.Util
{

    public static class AdAuditRecord
    {
        public static bool LogEvent(String playlistId, Boolean success, String error)
        {
            bool logged = false;

            try
            {
                XmlDocument auditDoc;
                using (DataAccessLayer dal = new DataAccessLayer())
                {
                    auditDoc = dal.Get("AdAudit", playlistId);
                }
                // The return value means only that a record was found; an exception after this
                // point is logged and does not change it. With no record, nothing is logged.
                logged = auditDoc != null;
                if (logged)
                {
                    String headendId = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/HeadendId"));
                    String tagInstanceId = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/TagInstanceId"));
                    String adDecisionId = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/AdDecisionId"));
                    String mediaNumber = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/MediaNumber"));
                    String errorReason = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/Error"));

                    // datetime is stored as an I2 formatted string and needs to be converted to Local format.
                    string datetime = XmlUtil.GetNodeValue(auditDoc.SelectSingleNode("AdAudit/PlaylistRunDateTime"));
                    // Reads a 16-digit timestamp ending in hundredths of a second and reformats it
                    // as month/day/year with a 12-hour clock and AM/PM.
                    DateTime dt = DateTime.ParseExact(datetime, "yyyyMMddHHmmssff", System.Globalization.CultureInfo.InvariantCulture);
                    string locDateTime = dt.ToString("MM/dd/yyyy hh:mm:ss.ff tt");

                    // Success clears the reason. A failure with a non-empty error uses that error;
                    // otherwise the reason stored in the record is kept.
                    if (success)
                    {
                        errorReason = "";
                    }
                    else if (error.Length > 0)
                    {
                        errorReason = error;
                    }

                    EventLogger.LogEvent(new PlaylistAdEvent(playlistId, success, headendId, tagInstanceId, locDateTime, adDecisionId, mediaNumber, errorReason));
                }
            }
            catch (Exception e)
            {
                SELREFEN.Util.Logging.Log.Error("AdAuditRecord.logEvent: Error logging Ad event for playlist {0}. Reason: {1}", playlistId, e);
            }

            return logged;
        }

        public static bool IsACopySplit(string playlistId)
        {
            bool copySplit = false;
            using (DataAccessLayer dal = new DataAccessLayer())
            {
                XmlDocument doc = dal.Get("AdAudit", playlistId);
                if (doc != null)
                {
                    String type = XmlUtil.GetNodeValue(doc.SelectSingleNode("AdAudit/Type"));
                    if (type != null)
                    {
                        // The match is case-sensitive and by substring. Unlike LogEvent,
                        // exceptions here are not caught.
                        copySplit = type.Contains("Copy Split");
                    }
                }
            }
            return copySplit;
        }
    }
}
