using System;
using System.Xml;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// Writes the audio clips that a vocal code names into a vocal sequence element: one
    /// entry code=".." per clip, in the order said.
    /// </summary>
    public class AudioCodeParser
    {
        private readonly XmlDocument doc;
        private readonly XmlNode seqNode;

        public AudioCodeParser(XmlDocument doc, XmlNode seqNode)
        {
            this.doc = doc;
            this.seqNode = seqNode;
        }

        public void AddAudioCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            XmlElement entry = doc.CreateElement("entry");
            entry.SetAttribute("code", code);
            seqNode.AppendChild(entry);
        }

        /// <summary>
        /// A vocal code is the clip codes joined by ':' (e.g. "D01:W24:T75").
        /// </summary>
        public void CreateAudioSeqFromVocalCode(string vocalCode)
        {
            foreach (string code in (vocalCode ?? "").Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries))
            {
                AddAudioCode(code.Trim());
            }
        }
    }
}
