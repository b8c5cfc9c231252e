/*
 * Holds the settings for one kind of bulletin and builds them from XML through XmlSerializer.
 * CreateFromNode deserializes a node into a new instance: phenomena, significance and action come
 * from XML attributes, and the other public read-write properties are bound to child elements by
 * the serializer's defaults. Key joins the three attribute strings and is left out of
 * serialization.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace SELREFEN.I2.Bulletin
{
    [XmlType("BulletinInfo")]
    public class BulletinInfo
    {
        /// <summary>
        /// The three attribute-backed strings start empty, so a node missing one of these
        /// attributes contributes nothing to Key for it.
        /// </summary>
        private string phenomena = "";
        private string significance = "";
        private string action = "";

        [XmlIgnore]
        public string Key
        {
            // Concatenates with no separator: phenomena "X", significance "Y" and action "Z" give
            // the key "XYZ".
            get { return Phenomena + Significance + Action; }
        }


        [XmlAttribute("phenomena")]
        public string Phenomena
        {
            get { return phenomena; }
            set { phenomena = value; }
        }

        [XmlAttribute("significance")]
        public string Significance
        {
            get { return significance; }
            set { significance = value; }
        }

        [XmlAttribute("action")]
        public string Action
        {
            get { return action; }
            set { action = value; }
        }

        private bool enabled;
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private bool immediateAction;
        public bool ImmediateAction
        {
            get { return immediateAction; }
            set { immediateAction = value; }
        }

        private int category;
        public int Category
        {
            get { return category; }
            set { category = value; }
        }

        private int visualStyle;
        public int VisualStyle
        {
            get { return visualStyle; }
            set { visualStyle = value; }
        }

        private int priority;
        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        private bool multiArea;
        public bool MultiArea
        {
            get { return multiArea; }
            set { multiArea = value; }
        }

        private string label = "";
        public string Label
        {
            get { return label; }
            // Non-empty values are trimmed, so "  Alert " becomes "Alert". Null and empty values
            // are stored as given, so Label can become null despite its empty initial value.
            set { if (!string.IsNullOrEmpty(value)) { label = value.Trim(); } else { label = value; } }
        }

        private int audioStyle;
        public int AudioStyle
        {
            get { return audioStyle; }
            set { audioStyle = value; }
        }

        private int maxDisplaySeconds;
        public int MaxDisplaySeconds
        {
            get { return maxDisplaySeconds; }
            set { maxDisplaySeconds = value; }
        }

        private string text = "";
        public string Text
        {
            get { return text; }
            // Follows the same rule as Label: the value is trimmed when non-empty, and null or
            // empty is kept unchanged.
            set { if (!string.IsNullOrEmpty(value)) { text = value.Trim(); } else { text = value; } }
        }

        private string textElementOverride = "";
        public string TextElementOverride
        {
            get { return textElementOverride; }
            set { textElementOverride = value; }
        }

        private string compressedText = "";
        public string CompressedText
        {
            get { return compressedText; }
            set { compressedText = value; }
        }

        private int compressedAudioStyle;
        public int CompressedAudioStyle
        {
            get { return compressedAudioStyle; }
            set { compressedAudioStyle = value; }
        }

        private int intervalOnSeconds;
        public int IntervalOnSeconds
        {
            get { return intervalOnSeconds; }
            set { intervalOnSeconds = value; }
        }

        private int intervalOffSeconds;
        public int IntervalOffSeconds
        {
            get { return intervalOffSeconds; }
            set { intervalOffSeconds = value; }
        }

        /// <summary>
        /// This field has no initializer, so TtsAudioClip stays null until it is set.
        /// </summary>
        private string ttsAudioClip;

        public string TtsAudioClip        {
            get { return ttsAudioClip; }
            set { ttsAudioClip = value; }
        }

        private int ttsAudioClipMilliseconds;

        public int TtsAudioClipMilliseconds
        {
            get { return ttsAudioClipMilliseconds; }
            set { ttsAudioClipMilliseconds = value; }
        }

        /// <summary>
        /// Gives a seconds view over the same millisecond field. Both properties are serialized,
        /// and whichever one the serializer sets last decides the stored value.
        /// </summary>
        public int TtsAudioClipSeconds
        {
            // Rounds up to whole seconds: 1500 ms gives (1500 + 999) / 1000 = 2, 1000 ms gives 1,
            // and 0 gives 0.
            get { return (ttsAudioClipMilliseconds + 999) / 1000; }
            // Stores whole seconds as milliseconds, so 1500 ms read back as 2 seconds and written
            // again becomes 2000 ms.
            set { ttsAudioClipMilliseconds = value * 1000; }
        }

        public static BulletinInfo CreateFromNode(XmlNode node)
        {
            // A new serializer is built on each call, and the node is read straight from the DOM
            // through an XmlNodeReader rather than from XML text.
            XmlSerializer serializer = new XmlSerializer(typeof(BulletinInfo));
            XmlNodeReader reader = new XmlNodeReader(node);
            BulletinInfo info = (BulletinInfo)serializer.Deserialize(reader);
            return info;
        }

    }
}
