// Stand-ins for the maker's terminal service and monitoring servers (TerminalService.Sdk, TerminalMonitoring.Sdk):
// the terminal's device id and a monitoring sink that keeps and prints the diagnostic items it accepts.
using System;
using System.Collections.Generic;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Interfaces
{
	/// <summary>The terminal service server the remote configuration comes from.</summary>
	public interface ITerminalService { }

	public interface ITerminalServiceConfiguration
	{
		Guid DeviceGuid { get; }
	}
}

namespace TerminalService.Sdk
{
	public class TerminalServiceClient : ITerminalService { }

	/// <summary>The terminal's device id: the host's terminal id.</summary>
	public class TerminalServiceConfiguration : ITerminalServiceConfiguration
	{
		public Guid DeviceGuid { get; } = Resto.Front.Api.PluginContext.Operations.GetHostTerminal().Id;
	}
}

namespace TerminalMonitoring.Sdk.Models
{
	public class DiagnosticItem
	{
		public Guid Id { get; set; }
		public Guid TerminalId { get; set; }
		public string ComponentKey { get; set; }
		public string DiagnosticKey { get; set; }
		public bool Success { get; set; }
		public string Description { get; set; }
		public DateTimeOffset ExecutionTime { get; set; }
	}
}

namespace TerminalMonitoring.Sdk.Interfaces
{
	public interface IDiagnosticItemProcessingService
	{
		void AcceptModel(DiagnosticItem model);
	}
}

namespace TerminalMonitoring.Sdk
{
	public class DiagnosticItemProcessingService : IDiagnosticItemProcessingService
	{
		public static List<DiagnosticItem> Accepted { get; } = new List<DiagnosticItem>();

		public void AcceptModel(DiagnosticItem model)
		{
			lock (Accepted)
				Accepted.Add(model);
			Console.WriteLine($"[monitoring] {model.ComponentKey} {model.TerminalId} {model.DiagnosticKey}: {(model.Success ? "OK" : model.Description)}");
		}
	}
}
