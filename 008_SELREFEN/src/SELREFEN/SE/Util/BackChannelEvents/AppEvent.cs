using System;
using System.Globalization;
using System.Xml;

namespace SELREFEN.SE.Util.BackChannelEvents {
	/// <summary>
	/// Base of the back-channel events: GenerateEventInfo builds EventData, an &lt;event&gt; element
	/// with the type and the UTC time, to which subclasses append their attributes.
	/// </summary>
	public abstract class AppEvent : IAppEvent {
		private readonly string type;

		protected AppEvent(string type) {
			this.type = type;
		}

		public string Type { get { return type; } }

		protected XmlDocument EventData { get; private set; }

		public virtual XmlDocument GenerateEventInfo() {
			EventData = new XmlDocument();
			EventData.AppendChild(EventData.CreateElement("event"));
			AppendAttribute("type", type);
			AppendAttribute("time", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			return EventData;
		}

		protected void AppendAttribute(string name, string value) {
			EventData.DocumentElement.SetAttribute(name, value ?? string.Empty);
		}
	}

	/// <summary>
	/// An event about one file and whether its handling succeeded.
	/// </summary>
	public abstract class FileEvent : AppEvent {
		private readonly string file;
		private readonly bool success;

		protected FileEvent(string type, string file, bool success) : base(type) {
			this.file = file;
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("file", file);
			AppendAttribute("success", Convert.ToString(success));
			return EventData;
		}
	}

	/// <summary>
	/// An event about one star bundle file and its version.
	/// </summary>
	public abstract class StarBundleEvent : AppEvent {
		private readonly string fileName;
		private readonly string version;

		protected StarBundleEvent(string type, string fileName, string version) : base(type) {
			this.fileName = fileName;
			this.version = version;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("fileName", fileName);
			AppendAttribute("version", version);
			return EventData;
		}
	}

	/// <summary>
	/// An event about the theme of one flavor.
	/// </summary>
	public abstract class ThemeEvent : AppEvent {
		private readonly string flavor;

		protected ThemeEvent(string type, string flavor) : base(type) {
			this.flavor = flavor;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("flavor", flavor);
			return EventData;
		}
	}
}
