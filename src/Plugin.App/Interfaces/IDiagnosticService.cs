/*
 * Supplies the items listed in the SailPlay diagnostics dialog.
 */
using System.Collections.Generic;
using TerminalMonitoring.Sdk.Models;

namespace Plugin.App.Interfaces
{
	public interface IDiagnosticService
	{
		IEnumerable<DiagnosticItem> GetDiagnosticItems();
	}
}
