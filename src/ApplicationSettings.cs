using System;

namespace TattleTale
{
	/// <summary>
	/// The user's settings, read and written by XmlSerializer as settings.xml beside the exe.
	/// SettingsChanged tells whether they differ from what was last saved.
	/// </summary>
	public class ApplicationSettings
	{
		private int dataInterval = 900000;
		private bool showSource = true;
		private bool trimTitle = true;
		private string version;

		// New default settings were never saved, so they start as changed.
		private bool settingsChanged = true;

		public ApplicationSettings()
		{
		}

		/// <summary>
		/// Copies the stored values and starts unchanged, so a loaded file is not written back
		/// unless something changes.
		/// </summary>
		public ApplicationSettings( ApplicationSettings settings )
		{
			this.dataInterval = settings.DataInterval;
			this.showSource = settings.ShowSource;
			this.trimTitle = settings.TrimTitle;
			this.version = settings.Version;
			this.settingsChanged = false;
		}

		/// <summary>
		/// Milliseconds between polls of the feed; zero or less means no polling.
		/// </summary>
		public int DataInterval
		{
			get 
			{
				return this.dataInterval;
			}
			set 
			{
				this.settingsChanged |= ( value != this.dataInterval );
				this.dataInterval = value;
			}
		}

		public bool ShowSource
		{
			get 
			{
				return this.showSource;
			}
			set 
			{
				this.settingsChanged |= ( value != this.showSource );
				this.showSource = value;
			}
		}

		public bool TrimTitle
		{
			get 
			{
				return this.trimTitle;
			}
			set 
			{
				this.settingsChanged |= ( value != this.trimTitle );
				this.trimTitle = value;
			}
		}

		public string Version
		{
			get 
			{
				return this.version;
			}
			set 
			{
				this.settingsChanged |= ( value != this.version );
				this.version = value;
			}
		}

		/// <summary>
		/// Read-only, so XmlSerializer leaves it out of settings.xml.
		/// </summary>
		public bool SettingsChanged
		{
			get 
			{
				return this.settingsChanged;
			}
		}

		public void Saved()
		{
			this.settingsChanged = false;
		}
	}
}
