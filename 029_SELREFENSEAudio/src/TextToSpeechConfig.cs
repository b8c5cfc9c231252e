/*
 * Loads text rewriting rules from an XML file and applies them to text before it is spoken. Each
 * rule is a regular expression with a replacement, and a rule tagged with a voice id is kept only
 * when the id equals the configured voice. ApplyRules runs the pre rules in file order, lowercases
 * the text, then runs the post rules. GetConfiguration keeps one shared instance and rebuilds it
 * when the file's last write time changes. If loading fails, it logs the error and returns the
 * previous instance, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;

namespace SELREFEN.SE.Audio
{
    public class TextToSpeechConfig
    {
        /// <summary>
        /// Joined to Config.ManagedConfigRoot in GetConfiguration to form the full path.
        /// </summary>
        private const string CONFIG_FILENAME = "TextToSpeechConfig.xml";

        string _configFullFileName;
        /// <summary>
        /// Timestamp the rules were loaded from; GetConfiguration compares it with the file's
        /// current one.
        /// </summary>
        DateTime _fileLastWriteTime;
        List<Rule> _preRules;
        List<Rule> _postRules;

        /// <summary>
        /// Shared instance, replaced by GetConfiguration only after a new one has been fully built.
        /// </summary>
        static TextToSpeechConfig _config;
        

        private class Rule
        {
            public int? VoiceId { get; private set; }
            public string From { get; private set; }
            public string To { get; private set; }
            private Regex _regex { get; set; }

            /// <summary>
            /// Throws when voiceId is present but not an integer, when From is missing or empty, or
            /// when From is not a valid pattern. A missing To element means matches are deleted.
            /// </summary>
            public static Rule FromXml(XmlElement ruleElement)
            {
                int? voiceId = null;
                string voiceIdStr = ruleElement.GetAttribute("voiceId");
                if (!string.IsNullOrEmpty(voiceIdStr))
                {
                    int voiceIdValue;
                    if (!int.TryParse(voiceIdStr, out voiceIdValue))
                        throw new Exception("Invalid voice id");
                    voiceId = voiceIdValue;
                }

                XmlElement fromElement = ruleElement.SelectSingleNode("From") as XmlElement;
                if (fromElement == null) 
                    throw new Exception("Missing 'From' element");
                string from = fromElement.InnerText;
                if (string.IsNullOrEmpty(from))
                    throw new Exception("Empty 'From' element");
                Regex fromRegex = new Regex(from, RegexOptions.Compiled);

                XmlNode toNode = ruleElement.SelectSingleNode("To");
                string to = toNode == null ? "" : toNode.InnerText;

                return new Rule
                {
                    VoiceId = voiceId,
                    From = from,
                    To = to ?? "",
                    _regex = fromRegex
                };
            }


            public override string ToString()
            {
                return "TextToSpeechRules.Rule(From=" + From + ", To=" + To + ")";
            }

            /// <summary>
            /// Replaces every match, and To may refer to capture groups such as $1.
            /// </summary>
            public string Apply(string text)
            {
                return _regex.Replace(text, this.To);
            }
        }

        private TextToSpeechConfig(string fileName, DateTime fileLastWriteTime)
        {
            _configFullFileName = fileName;
            _fileLastWriteTime = fileLastWriteTime;

            XmlDocument doc = new XmlDocument();
            doc.Load(_configFullFileName);
            XmlElement root = doc.DocumentElement;

            _preRules = new List<Rule>();
            IEnumerable<XmlElement> ruleElements = XmlUtil.SelectElements(root, "Rules/Pre/Rule");
            // The counter rises for every element, including skipped or voice-filtered ones, so
            // the logged number is the rule's 1-based position in the file.
            int count = 1;
            foreach (XmlElement ruleElement in ruleElements)
            {
                try
                {
                    Rule rule = Rule.FromXml(ruleElement);
                    if (rule.VoiceId == null || rule.VoiceId.Value == Config.TextToSpeechVoiceId)
                        _preRules.Add(rule);
                }
                catch (Exception e)
                {
                    // A bad rule is logged and skipped, and the remaining rules still load.
                    Log.Warning("Pre rule #" + count + " could not be loaded:" + e.Message);
                }
                ++count;
            }

            _postRules = new List<Rule>();
            ruleElements = XmlUtil.SelectElements(root, "Rules/Post/Rule");
            count = 1;
            foreach (XmlElement ruleElement in ruleElements)
            {
                try
                {
                    Rule rule = Rule.FromXml(ruleElement);
                    if (rule.VoiceId == null || rule.VoiceId.Value == Config.TextToSpeechVoiceId)
                        _postRules.Add(rule);
                }
                catch (Exception e)
                {
                    Log.Warning("Post rule #" + count + " could not be loaded:" + e.Message);
                }
                ++count;
            }

            // With no rules the instance is still returned, and ApplyRules then only lowercases
            // the text.
            if (_preRules.Count + _postRules.Count == 0)
                Log.Error("No rules were loaded.");
        }

        public override string ToString()
        {
            return "TextToSpeechConfig(_preRules=" + _preRules.Count + ", postRules=" + _postRules.Count + ")";
        }

        public string ApplyRules(string text)
        {
            // Null passes through without logging or rule processing.
            if (null == text)
                return null;
            Log.Debug("Converting text to speech: original='"+text+"'");
            try
            {
                foreach (Rule rule in _preRules)
                    text = rule.Apply(text);
                Log.Debug("Converting text to speech: after pre='"+text+"'");

                // Pre rules see the original casing, while post rule patterns must match lowercase
                // text.
                text = text.ToLower();
                foreach (Rule rule in _postRules)
                    text = rule.Apply(text);

                Log.Debug("Converting text to speech: after post='"+text+"'");
            }
            catch (Exception ex)
            {
                // Returns the text as far as it was transformed; if post rule 2 throws, the result
                // holds the lowercasing and post rule 1 only.
                Log.Error("Error applying TTS rule: " + ex.ToString());
            }
            return text;
        }

        public static TextToSpeechConfig GetConfiguration()
        {
            try
            {
                string fullConfigFileName = Path.Combine(Config.ManagedConfigRoot, CONFIG_FILENAME);
                if (!File.Exists(fullConfigFileName))
                    throw new FileNotFoundException("Missing "+CONFIG_FILENAME, fullConfigFileName);
                DateTime lastWriteTime = File.GetLastWriteTime(fullConfigFileName);
                // Any timestamp difference, earlier or later, triggers a reload.
                if (_config == null || lastWriteTime != _config._fileLastWriteTime)
                {
                    // need to reload, means that the file changed on disk
                    TextToSpeechConfig newConfig = new TextToSpeechConfig(fullConfigFileName, lastWriteTime);
                    _config = newConfig;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return _config;
        }
    }
}
