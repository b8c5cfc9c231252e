/*
 * Describes one presentation to play (id, flavors, duration, iteration, logo, tag instance and
 * pre-roll) and moves it between forms. These are XML elements for storage, text commands for
 * loading, running and cancelling, and a derived copy for the next iteration. The XML constructor
 * and AddXmlElement mirror each other, except that ActualDuration is neither written nor read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using SELREFEN.Util;

namespace SELREFEN.I2.PlaylistManagement
{
    public class PlaylistParameters
    {
        public const string LDL_FLAVOR = "ldl";
        public const string SIDEBAR_FLAVOR = "sidebar";

        private const string XmlTag = "PlaylistParameters";

        public string PresentationId;
        public readonly int Duration;
        public readonly string Logo;
        public readonly string TagInstanceId;
        public readonly string PreRoll;

        public PlaylistParameters(string id, string flavor, int duration, int iteration = 0, string logo = null,
            string tagInstanceId = null, string preRoll = null)
        {
            PresentationId = id;
            Flavor = flavor;
            // ActualDuration starts equal to the requested Duration and can be changed later
            // through its setter; Duration itself is readonly.
            ActualDuration = Duration = duration;
            Iteration = iteration;
            Logo = logo;
            TagInstanceId = tagInstanceId;
            PreRoll = preRoll;
            ReloadAndRepeat = false;
        }

        public PlaylistParameters(XmlElement element)
        {
            // Accepts either a PlaylistParameters element or a parent that contains one. If
            // neither matches, values are read from the given element's own children.
            if (element.Name != XmlTag)
            {
                XmlElement childElement = element.SelectSingleNode(XmlTag) as XmlElement;
                if (childElement != null)
                {
                    // this is a Playlist element, get child PlaylistParameter element
                    element = childElement;
                }
            }

            // Missing children take the given defaults: null for strings, zero for numbers, and
            // false for ReloadAndRepeat.
            this.PresentationId = XmlUtil.GetChildNodeValue(element, "PresentationId", null);
            this.Flavor = XmlUtil.GetChildNodeValue(element, "Flavor", null);
            this.Duration = XmlUtil.GetChildNodeValue(element, "Duration", 0);
            this.Iteration = XmlUtil.GetChildNodeValue(element, "Iteration", 0);
            this.Logo = XmlUtil.GetChildNodeValue(element, "Logo", null);
            this.TagInstanceId = XmlUtil.GetChildNodeValue(element, "TagInstanceId", null);
            this.PreRoll = XmlUtil.GetChildNodeValue(element, "PreRoll", null);
            this.ReloadAndRepeat = XmlUtil.GetChildNodeValue(element, "ReloadAndRepeat", false);
        }

        public override string ToString()
        {
            return "PlaylistParameters(" +
                        "Id:" + (this.PresentationId ?? "null") +
                        ", Flavor:" + (this.Flavor ?? "null") +
                        ", Duration:" + this.Duration +
                        ", ActualDuration:" + this.ActualDuration +
                        ", Iteration:" + this.Iteration +
                        ", Logo:" + (this.Logo ?? "null") +
                        ", TagInstanceId:" + (this.TagInstanceId ?? "null") +
                        ", PreRoll:" + (this.PreRoll ?? "null") +
                        ", ReloadAndRepeat:" + ReloadAndRepeat +
                   ")";
        }

        public string Flavor
        {
            get;
            set;
        }

        /// <summary>
        /// Yields the ';'-separated flavors with empty entries dropped, then the logo if set, e.g.
        /// Flavor ldl;;sidebar with Logo wx yields ldl, sidebar, wx.
        /// </summary>
        public IEnumerable<string> FlavorList
        {
            get
            {
                if (this.Flavor != null)
                {
                    foreach (string f in this.Flavor.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        yield return f;
                    }
                }

                if (!string.IsNullOrWhiteSpace(this.Logo))
                {
                    yield return this.Logo;
                }
            }
        }

        public XmlElement AddXmlElement(XmlNode parent)
        {
            XmlElement node = XmlUtil.CreateElement(parent, PlaylistParameters.XmlTag, null);
            XmlUtil.CreateElement(node, "PresentationId", this.PresentationId);
            XmlUtil.CreateElement(node, "Flavor", this.Flavor);
            XmlUtil.CreateElement(node, "Duration", this.Duration);
            XmlUtil.CreateElement(node, "Iteration", this.Iteration);
            // Blank optional values are left out, and the XML constructor turns their absence back
            // into null.
            if (!String.IsNullOrWhiteSpace(this.Logo))
            {
                XmlUtil.CreateElement(node, "Logo", this.Logo);
            }
            if (!String.IsNullOrWhiteSpace(this.TagInstanceId))
            {
                XmlUtil.CreateElement(node, "TagInstanceId", this.TagInstanceId);
            }
            if (!String.IsNullOrWhiteSpace(this.PreRoll))
            {
                XmlUtil.CreateElement(node, "PreRoll", this.PreRoll);
            }
            XmlUtil.CreateElement(node, "ReloadAndRepeat", this.ReloadAndRepeat);
            return node;
        }

        public int Iteration
        {
            get;
            set;
        }

        public int ActualDuration
        {
            get;
            set;
        }

        public bool ReloadAndRepeat
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the next iteration's parameters with a fresh id: iteration 0 with id P gives P_1,
        /// and iteration 1 with P_1 gives P_2. Text after the last underscore is taken as the old
        /// index, so an underscore inside the base id is cut there too, while an id with no
        /// underscore just gets _n appended. ReloadAndRepeat is not carried over, and
        /// ActualDuration restarts at Duration.
        /// </summary>
        public PlaylistParameters CreateNextIterationParameters()
        {
            int newIter = this.Iteration + 1;
            string newId;
            if (newIter == 1)
            {
                newId = this.PresentationId + "_1";
            }
            else
            {
                int i = this.PresentationId.LastIndexOf('_');
                if (i < 0)
                {
                    // there isnt any or the previous id is not of an expected format
                    newId = this.PresentationId + "_" + newIter;
                }
                else
                {
                    // strip off old index
                    newId = this.PresentationId.Substring(0, i) + "_" + newIter;
                }
            }

            PlaylistParameters clone = new PlaylistParameters(newId, this.Flavor, this.Duration, newIter, this.Logo, this.TagInstanceId, this.PreRoll);

            return clone;
        }

        public string CreateLoadCommand()
        {
            StringBuilder command = new StringBuilder();
            // Produces e.g. loadPres(PresentationId=P_1,Flavor=ldl,Duration=60,Iteration=1), with
            // Logo and TagInstanceId appended only when set. PreRoll is not part of the command.
            command.AppendFormat("loadPres(PresentationId={0},Flavor={1},Duration={2},Iteration={3}", this.PresentationId, this.Flavor, this.Duration, this.Iteration);
            if (!String.IsNullOrWhiteSpace(this.Logo)) command.AppendFormat(",Logo={0}", this.Logo);
            if (!String.IsNullOrWhiteSpace(this.TagInstanceId)) command.AppendFormat(",TagInstanceId={0}", this.TagInstanceId);
            command.Append(")");
            return command.ToString();
        }

        public string CreateRunCommand(DateTimeFrames runTime)
        {
            string command = string.Format("runPres(PresentationId={0},StartTime={1})", this.PresentationId, runTime.ToString());
            return command;
        }

        public string CreateCancelCommand(DateTimeFrames cancelTime)
        {
            string presId = this.PresentationId;
            // The cancel time is written under the same StartTime key that runPres uses.
            string command = string.Format("cancelPres(PresentationId={0},StartTime={1})", presId, cancelTime);
            return command;
        }
    }
}
