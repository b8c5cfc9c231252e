/*
 * Back-channel events for playlist generation, playlist windows, theme loading and ad airings.
 * Each GenerateEventInfo override calls the base first, because the base creates EventData and its
 * <event> element with type and time, and AppendAttribute writes into that element. Then it
 * appends its own attributes, writing any null value as an empty attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class PlaylistGenBeginEvent : AppEvent {
		private readonly string presentationId;
		private readonly IEnumerable<string> flavors;

		public PlaylistGenBeginEvent(string presentationId, IEnumerable<string> flavors) : base("playlist-gen-begin") {
			this.presentationId = presentationId;
			this.flavors = flavors;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("presentationId", presentationId);
			// Flavors are joined with commas, e.g. {"sd", "hd"} gives "sd,hd". Null flavors and an
			// empty list both give an empty attribute.
			AppendAttribute("flavors", flavors == null ? null : string.Join(",", flavors));
			return EventData;
		}
	}

	/// <summary>
	/// The end of a generation pass; the playlist event document, when one was built, is put inside.
	/// </summary>
	public class PlaylistGenEndEvent : PlaylistGenBeginEvent {
		private readonly XmlDocument playlistEvent;
		private readonly bool success;

		public PlaylistGenEndEvent(string presentationId, IEnumerable<string> flavors, XmlDocument playlistEvent, bool success) : base(presentationId, flavors) {
			this.playlistEvent = playlistEvent;
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			// The base call already wrote type "playlist-gen-begin". SetAttribute replaces it, so
			// EventLogger, which reads type after generation, names the file by
			// "playlist-gen-end".
			AppendAttribute("type", "playlist-gen-end");
			AppendAttribute("success", Convert.ToString(success));
			if (playlistEvent != null && playlistEvent.DocumentElement != null) {
				// ImportNode deep-copies the playlist element into EventData, because a node that
				// belongs to another XmlDocument cannot be appended directly. The source document
				// is left unchanged.
				EventData.DocumentElement.AppendChild(EventData.ImportNode(playlistEvent.DocumentElement, true));
			}
			return EventData;
		}
	}

	public class PlaylistWindowGenBeginEvent : PlaylistWindowEvent {
		public PlaylistWindowGenBeginEvent(string window, string theme) : base("playlist-window-gen-begin", window, theme) { }
	}

	public class PlaylistWindowGenEndEvent : PlaylistWindowEvent {
		private readonly bool success;

		public PlaylistWindowGenEndEvent(string window, string theme, bool success) : base("playlist-window-gen-end", window, theme) {
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("success", Convert.ToString(success));
			return EventData;
		}
	}

	public class ThemeLoadBeginEvent : ThemeEvent {
		public ThemeLoadBeginEvent(string flavor) : base("theme-load-begin", flavor) { }
	}

	public class PlaylistGalvavikBeginEvent : AppEvent {
		private readonly string playlistId;

		public PlaylistGalvavikBeginEvent(string playlistId) : base("playlist-galvavik-begin") {
			this.playlistId = playlistId;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("playlistId", playlistId);
			return EventData;
		}
	}

	/// <summary>
	/// The airing of an ad in a playlist, with the ad audit record's values.
	/// </summary>
	public class PlaylistAdEvent : AppEvent {
		private readonly string[] values;
		/// <summary>
		/// These names pair by index with the values array built in the constructor, so both arrays
		/// must keep the same order and length. Success is written as "True" or "False".
		/// </summary>
		private static readonly string[] names = { "playlistId", "success", "headendId", "tagInstanceId", "dateTime", "adDecisionId", "mediaNumber", "error" };

		public PlaylistAdEvent(string playlistId, bool success, string headendId, string tagInstanceId, string dateTime,
			string adDecisionId, string mediaNumber, string error) : base("playlist-ad") {
			values = new[] { playlistId, Convert.ToString(success), headendId, tagInstanceId, dateTime, adDecisionId, mediaNumber, error };
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			for (int i = 0; i < names.Length; i++) {
				AppendAttribute(names[i], values[i]);
			}
			return EventData;
		}
	}
}
