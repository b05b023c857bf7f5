using System;

namespace AdminTool
{
	/// <summary>
	/// Carries the new export on/off state to event handlers.
	/// </summary>
	internal class ExportEnablementChangedEventArgs : EventArgs
	{
		public ExportEnablementChangedEventArgs(bool enabled)
		{
			Enabled = enabled;
		}

		public bool Enabled { get; private set; }
	}
}
