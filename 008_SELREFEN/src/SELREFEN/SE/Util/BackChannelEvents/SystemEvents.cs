/*
 * Back-channel events about the running system: a process restart, and a reboot or shutdown of the
 * machine. Each appends its attributes to the <event> element that AppEvent builds.
 */
using System.Xml;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class ProcessRestartEvent : AppEvent {
		private readonly string process;

		public ProcessRestartEvent(string process) : base("process-restart") {
			this.process = process;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("process", process);
			return EventData;
		}
	}

	/// <summary>
	/// A reboot or shutdown of the machine: who asked for it and why.
	/// </summary>
	public class MachineRebootEvent : AppEvent {
		private readonly string source;
		private readonly string description;

		public MachineRebootEvent(string source, string description) : this("machine-reboot", source, description) { }

		/// <summary>
		/// Protected so that a subclass can reuse the source and description attributes under its
		/// own type. MachineShutdownEvent passes "machine-shutdown", while the public constructor
		/// uses "machine-reboot".
		/// </summary>
		protected MachineRebootEvent(string type, string source, string description) : base(type) {
			this.source = source;
			this.description = description;
		}

		public override XmlDocument GenerateEventInfo() {
			base.GenerateEventInfo();
			AppendAttribute("source", source);
			AppendAttribute("description", description);
			return EventData;
		}
	}

	public class MachineShutdownEvent : MachineRebootEvent {
		public MachineShutdownEvent(string source, string description) : base("machine-shutdown", source, description) { }
	}
}
