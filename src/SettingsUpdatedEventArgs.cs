using System;

namespace TattleTale
{
	/// <summary>
	/// Carries the new settings from the preferences dialog.
	/// </summary>
	public class SettingsUpdatedEventArgs : EventArgs
	{
		private ApplicationSettings settings;

		public SettingsUpdatedEventArgs( ApplicationSettings settings )
		{
			this.settings = settings;
		}

		public ApplicationSettings Settings
		{
			get 
			{
				return this.settings;
			}
		}
	}
}
