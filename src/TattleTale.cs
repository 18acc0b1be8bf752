/*
 * Runs a hidden tray application that polls an XML feed and lists its items as entries at the top
 * of the tray icon's context menu. On load it reads the icons and settings, creates a polling
 * timer and a blink timer, then polls once. Each poll removes the previous feed entries and
 * rebuilds them from the feed. Entries whose links were not shown before are checked, and the icon
 * blinks when the first item's link changes. Opening the menu stops the blinking, and clicking an
 * entry opens its link. Settings are XML-serialized beside the executable and discarded when their
 * stored version differs from the assembly version.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Timers;

namespace TattleTale
{
	public class TattleTale : System.Windows.Forms.Form
	{
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ContextMenu mainMenu;
		private System.Windows.Forms.MenuItem aboutSeparator;
		private System.Windows.Forms.MenuItem refreshSeparator;
		private System.Timers.Timer dataTimer;
		private System.Timers.Timer blinkTimer;
		
		private System.String lastLink;
		private System.Drawing.Icon appIcon;
		private System.Drawing.Icon offIcon;
		private System.Windows.Forms.MenuItem preferencesMenuItem;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.Windows.Forms.MenuItem quitMenuItem;
		private System.Windows.Forms.MenuItem refreshMenuItem;
		private System.Windows.Forms.MenuItem feedSeparator;
		private System.Windows.Forms.MenuItem homeMenuItem;
		private System.Windows.Forms.MenuItem homeSeparator;
		/// <summary>
		/// Link of the first accepted item from the latest poll; a different first link on a later
		/// poll starts the blink.
		/// </summary>
		private string newestLink;
		/// <summary>
		/// Exact runtime type that tells feed entries apart from the fixed menu items; set in
		/// TattleTale_Load before any poll.
		/// </summary>
		private Type tattleTaleMenuItemType;

		private ApplicationSettings settings;
		private string version;
		private string settingsPath;

 		private readonly String FEEDURL = "http://www.feedhost.example/notifications/feed.xml";
		private readonly String HOMEURL = "http://www.vendor.example/go/rss_info";

		/// <summary>
		/// Stays true until a poll gets past the feed checks and reaches the end of updateData;
		/// while true, no entry is checked and no blink starts.
		/// </summary>
		private bool firstCheck = true;

		public TattleTale()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Settings are saved before disposal, and a failure is only logged so that disposal
			// still runs.
			try
			{
				saveSettings();
			}
			catch(Exception e)
			{
				Console.WriteLine( "Could not save settings");
				Console.WriteLine( e.Message );
			}

			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.mainMenu = new System.Windows.Forms.ContextMenu();
			this.feedSeparator = new System.Windows.Forms.MenuItem();
			this.homeMenuItem = new System.Windows.Forms.MenuItem();
			this.homeSeparator = new System.Windows.Forms.MenuItem();
			this.refreshMenuItem = new System.Windows.Forms.MenuItem();
			this.refreshSeparator = new System.Windows.Forms.MenuItem();
			this.preferencesMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutSeparator = new System.Windows.Forms.MenuItem();
			this.quitMenuItem = new System.Windows.Forms.MenuItem();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.mainMenu;
			this.notifyIcon.Text = "TattleTale";
			this.notifyIcon.Visible = true;
			this.notifyIcon.Click += new System.EventHandler(this.notifyIcon_Click);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.feedSeparator,
																					 this.homeMenuItem,
																					 this.homeSeparator,
																					 this.refreshMenuItem,
																					 this.refreshSeparator,
																					 this.preferencesMenuItem,
																					 this.aboutMenuItem,
																					 this.aboutSeparator,
																					 this.quitMenuItem});
			this.mainMenu.Popup += new System.EventHandler(this.mainMenu_Popup);
			// 
			// feedSeparator
			// 
			this.feedSeparator.Index = 0;
			this.feedSeparator.Text = "-";
			// 
			// homeMenuItem
			// 
			this.homeMenuItem.Index = 1;
			this.homeMenuItem.Text = "Jalnelix Feeds";
			this.homeMenuItem.Click += new System.EventHandler(this.homeMenuItem_Click);
			// 
			// homeSeparator
			// 
			this.homeSeparator.Index = 2;
			this.homeSeparator.Text = "-";
			// 
			// refreshMenuItem
			// 
			this.refreshMenuItem.Index = 3;
			this.refreshMenuItem.Text = "Refresh";
			this.refreshMenuItem.Click += new System.EventHandler(this.refreshMenuItem_Click);
			// 
			// refreshSeparator
			// 
			this.refreshSeparator.Index = 4;
			this.refreshSeparator.Text = "-";
			// 
			// preferencesMenuItem
			// 
			this.preferencesMenuItem.Index = 5;
			this.preferencesMenuItem.Text = "Preferences";
			this.preferencesMenuItem.Click += new System.EventHandler(this.preferencesMenuItem_Click);
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Index = 6;
			this.aboutMenuItem.Text = "About TattleTale";
			this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
			// 
			// aboutSeparator
			// 
			this.aboutSeparator.Index = 7;
			this.aboutSeparator.Text = "-";
			// 
			// quitMenuItem
			// 
			this.quitMenuItem.Index = 8;
			this.quitMenuItem.Text = "Exit";
			this.quitMenuItem.Click += new System.EventHandler(this.quitMenuItem_Click);
			// 
			// TattleTale
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Name = "TattleTale";
			this.Opacity = 0;
			this.ShowInTaskbar = false;
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.TattleTale_Load);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The form has zero opacity and no taskbar button, so only the tray icon is visible
			// while the message loop runs.
			Application.Run(new TattleTale());
		}

		/// <summary>
		/// Needs version and settingsPath to be set first, as TattleTale_Load does. A missing file,
		/// any read or deserialize error, or a version mismatch leaves default settings.
		/// </summary>
		private void loadSettings()
		{
			XmlSerializer xs = null;
			FileStream file = null;

			try
			{
				xs = new XmlSerializer( typeof(ApplicationSettings) );
				FileInfo settingsFile = new FileInfo( this.settingsPath );

				if ( settingsFile.Exists )
				{
					file = settingsFile.OpenRead();

					ApplicationSettings tmp = (ApplicationSettings)xs.Deserialize( file );

					if ( tmp.Version != null && this.version.Equals( tmp.Version ) )
						this.settings = new ApplicationSettings( tmp );
					else
						this.settings = new ApplicationSettings();
				}
				else
					this.settings = new ApplicationSettings();
			}
			catch( Exception )
			{
				this.settings = new ApplicationSettings();
			}
			finally
			{
				if ( file != null )
					file.Close();
			}
		}

		/// <summary>
		/// Example: with the timer enabled at 60000 and 60000 passed, nothing changes; passing 0
		/// stops polling; passing 30000 later restarts it at that interval.
		/// </summary>
		private void updateDataInterval( int interval )
		{
			// Check if the interval has changed, or polling is off and may be turned back on
			if ( interval != this.dataTimer.Interval || ! this.dataTimer.Enabled )
			{
				// Disable the timer and wait to be enabled again
				if ( interval <= 0 )
				{
					this.dataTimer.Enabled = false;
					return;
				}

				this.dataTimer.Interval = interval;
				this.dataTimer.Enabled = true;
			}
		}

		/// <summary>
		/// The old ShowSource and TrimTitle values are read before the swap, because afterwards
		/// this.settings is the new object and the comparison would always match.
		/// </summary>
		private void updateSettings( ApplicationSettings settings )
		{
			bool showSource = this.settings.ShowSource;
			bool trimTitle = this.settings.TrimTitle;

			this.settings = settings;

			this.updateDataInterval( settings.DataInterval );
			if ( showSource != this.settings.ShowSource || trimTitle != this.settings.TrimTitle )
				this.updateMenuView();

			try
			{
				this.saveSettings();
			}
			catch( Exception e )
			{
				Console.WriteLine( "Could not update settings." );
				Console.WriteLine( e.Message );
				Console.WriteLine( e.StackTrace );
			}
		}

		/// <summary>
		/// Writes only when SettingsChanged is set, and stamps the current version so loadSettings
		/// accepts the file on the next start. Saved() runs only after Serialize succeeds, and the
		/// file is overwritten. Errors are rethrown wrapped, so callers must catch them.
		/// </summary>
		private void saveSettings()
		{
			if ( settings.SettingsChanged)
			{
				settings.Version = version;

				StreamWriter writer = null;
				XmlSerializer xs = null;

				try
				{
					xs = new XmlSerializer( typeof(ApplicationSettings) );
					writer = new StreamWriter( settingsPath, false );
					xs.Serialize( writer, settings );
					settings.Saved();
				}
				catch( Exception e )
				{
					throw new Exception( "Could not save settings.", e );
				}
				finally
				{
					if ( writer != null )
						writer.Close();
				}
			}
		}

		/// <summary>
		/// When blinking stops, the normal icon is restored if the last tick left the off icon
		/// showing.
		/// </summary>
		private void toggleBlink(bool blink)
		{
			this.blinkTimer.Enabled = blink;
			if ( blink == false && this.notifyIcon.Icon == this.offIcon )
				this.notifyIcon.Icon = this.appIcon;
		}

		/// <summary>
		/// Runs on the form's thread every 750 ms and swaps between the two icons on each tick. A
		/// tick queued before blinking stopped is ignored.
		/// </summary>
		private void doBlink(Object sender, ElapsedEventArgs e)
		{
			if ( ! this.blinkTimer.Enabled )
				return;

			if ( this.notifyIcon.Icon == this.offIcon )
			{
				notifyIcon.Icon = appIcon;
			}
			else
			{
				notifyIcon.Icon = offIcon;
			}
		}


		/// <summary>
		/// A left click opens the same context menu by invoking NotifyIcon's non-public
		/// ShowContextMenu through reflection; if that fails, the click only logs a message.
		/// </summary>
		private void notifyIcon_Click(object sender, System.EventArgs e)
		{
			NotifyIcon notifyIcon = (NotifyIcon) sender;
			System.Type type = notifyIcon.GetType();

			try 
			{
				type.InvokeMember("ShowContextMenu", System.Reflection.BindingFlags.InvokeMethod | 
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, 
					null, notifyIcon, null);
			}
			catch(Exception ex) 
			{
				Console.WriteLine("Could not invoke context menu\n" + ex.Message);
				return;
			}
		}

		/// <summary>
		/// Removes the old feed entries first and keeps their links, then loads the feed, adds each
		/// valid item at the top of the menu and decides whether to blink. Any load failure shows
		/// the placeholder and leaves firstCheck unchanged.
		/// </summary>
		private void updateData()
		{
			// WARNING: This is s shady function with no null checking and no custom exception
			// handling
			StringCollection existingLinks = this.clearMenuItems();

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.Load( FEEDURL );
			}
			catch( Exception )
			{
				this.displayNoDataItem();
				return;
			}
			
			if ( doc == null || doc.ChildNodes.Count < 2)
			{
				this.displayNoDataItem();
				return;
			}

			// The second top-level node is taken as the feed root, and only its direct children
			// named "item" are read.
			XmlNode docNode = doc.ChildNodes[1];
			XmlNodeList nodeList = docNode.ChildNodes;	
			if ( nodeList.Count < 1 )
			{
				this.displayNoDataItem();
				return;
			}

			int nodeCount = nodeList.Count;
			XmlNode item;
			XmlNodeList children;
			int childNodeCount;
			String xmlName;
			int curItem = 0;
			XmlNode child;
			bool updateFlagged = false;

			for( int i = 0; i < nodeCount; i++ )
			{
				item = nodeList[i];

				if ( item.Name == "item" )
				{
					children = item.ChildNodes;
					childNodeCount = children.Count;
					TattleTaleMenuItem newFeedItem = new TattleTaleMenuItem();

					for(  int c = 0; c < childNodeCount; c++ )
					{
						child = children[c];
						xmlName = child.Name;

						switch( xmlName )
						{
							case "title":
								newFeedItem.Title = child.InnerText.Trim();
								break;

							case "link":
								newFeedItem.Link = child.InnerText.Trim();
								break;

							case "dc:creator":
								newFeedItem.Source = child.InnerText.Trim();
								break;
						}
					}

					// Only items with a title, a link and a creator become entries. curItem counts
					// accepted items and is also their insert index, so entries appear in feed
					// order ahead of the fixed items.
					if ( newFeedItem.Title != null && newFeedItem.Link != null && newFeedItem.Source != null )
					{
						// Only the first accepted item decides the blink: on the first poll its
						// link is just recorded; on later polls a different link flags an update.
						if( curItem == 0 )
						{
							lastLink = newFeedItem.Link;
							if (firstCheck)
								this.newestLink = newFeedItem.Link;
							else if ( ! newFeedItem.Link.Equals( newestLink ) )
							{
								updateFlagged = true;	
								this.newestLink = newFeedItem.Link;
							}
						}

						newFeedItem.Click += new System.EventHandler( this.onFeedMenuItemClick);

						// Add the marker if it has been updated
						if ( ! firstCheck )
						{
							bool linkFound = true;
							foreach ( String existingLink in existingLinks )
							{
								if ( newFeedItem.Link.Equals( existingLink ) )
								{
									linkFound = false;
									break;
								}
							}

							if ( linkFound )
								newFeedItem.Checked = true;
						}
					
						this.mainMenu.MenuItems.Add( curItem, newFeedItem );
						curItem++;
					}
				}
			}

			// Text formatting runs only once the entries exist. firstCheck is cleared only after a
			// poll reaches this point.
			if ( curItem < 1 )
				displayNoDataItem();
			else
				this.updateMenuView();

			if ( updateFlagged == true )
				this.toggleBlink(true);

			firstCheck = false; 
		}

		/// <summary>
		/// The placeholder has no Title, so updateMenuView skips it. Being a TattleTaleMenuItem,
		/// clearMenuItems removes it on the next poll and adds its null Link to the returned links.
		/// </summary>
		private void displayNoDataItem()
		{
			TattleTaleMenuItem noDataItem = new TattleTaleMenuItem();
			noDataItem.Text = "No Data Loaded";
			noDataItem.Enabled = false;
			this.mainMenu.MenuItems.Add( 0, noDataItem);
		}

		/// <summary>
		/// Example with TrimTitle on: a 40-character title becomes its first 34 characters plus
		/// "...", 37 in all, while a 35-character title stays whole. ShowSource then appends "
		/// &lt;creator&gt;".
		/// </summary>
		private void updateMenuView()
		{
			String fullText;
			TattleTaleMenuItem tItem;

			foreach( MenuItem item in this.mainMenu.MenuItems )
			{
				if ( tattleTaleMenuItemType == item.GetType() )
				{
					tItem = (TattleTaleMenuItem) item;
					fullText = tItem.Title;
					if ( fullText == null )
						continue;
					
					// Check if we need to trim off the title length
					if ( settings.TrimTitle && fullText.Length > 35 )
						fullText = fullText.Substring( 0 , 34 ) + "...";

					if( settings.ShowSource )
						fullText = fullText + " <" + tItem.Source + ">";

					tItem.Text = fullText;
				}
			}

		}
	
		/// <summary>
		/// Returns the links of the removed entries so updateData can tell which items are new.
		/// </summary>
		private StringCollection clearMenuItems()
		{
			StringCollection links = new StringCollection();
			Menu.MenuItemCollection items = this.mainMenu.MenuItems;
			
			int count = items.Count;
			MenuItem item;
			TattleTaleMenuItem newItem;
			for ( int i = 0; i < count; i ++ )
			{
				item = items[i];

				// Exact type match on tattleTaleMenuItemType selects only feed items. Removing an item
				// shifts the later ones down, so the index and count are stepped back.
				if ( tattleTaleMenuItemType == item.GetType() )
				{
					newItem = (TattleTaleMenuItem) item;
					links.Add( newItem.Link );
					items.Remove( item );
					i--;
					count--;
				}
			}
						
			return links;
		}

		/// <summary>
		/// Opens the URL in the default browser
		/// </summary>
		private void openURL( String url )
		{
			Uri uri;
			// Only absolute http or https URLs are opened. Anything else, or a failure to start
			// the default handler, is silently ignored.
			if ( ! Uri.TryCreate( url, UriKind.Absolute, out uri ) || ( uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ) )
				return;

			try
			{
				System.Diagnostics.Process.Start( url );
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Clicking clears the entry's new-item check mark before the link is opened.
		/// </summary>
		private void onFeedMenuItemClick( Object sender, System.EventArgs e )
		{
			TattleTaleMenuItem item = (TattleTaleMenuItem) sender;
			System.Console.WriteLine( item.Link + " clicked : " + item.Checked);
			item.Checked = false;
			this.openURL(item.Link);
		}

		private void TattleTale_Load(object sender, System.EventArgs e)
		{
			// The namespace-qualified name is resolved within this assembly.
			tattleTaleMenuItemType = Type.GetType("TattleTale.TattleTaleMenuItem");

			Assembly assembly = Assembly.GetExecutingAssembly();
			// The version string is compared with the saved settings and written into them on
			// save.
			this.version = assembly.GetName().Version.ToString();

			Stream iconFile = assembly.GetManifestResourceStream( "TattleTale.tattletale.ico");
			this.appIcon = new Icon( iconFile );

			iconFile = assembly.GetManifestResourceStream( "TattleTale.blink_off.ico");
			this.offIcon = new Icon( iconFile );

			// The settings file lives in the application's startup directory.
			settingsPath = Path.Combine( System.Windows.Forms.Application.StartupPath, "settings.xml" );
			notifyIcon.Icon = appIcon;

			this.loadSettings();

			dataTimer = new System.Timers.Timer();
			// Polls run on the form's thread, like Refresh, as they rebuild the menu.
			dataTimer.SynchronizingObject = this;
			dataTimer.Elapsed += new ElapsedEventHandler(this.dataTimer_Elapsed);
			dataTimer.AutoReset = true;
			// updateDataInterval sets the interval and starts the timer only when DataInterval is
			// positive, as Timers.Timer rejects zero or less.
			this.updateDataInterval( this.settings.DataInterval );

			// The 750 ms blink timer starts disabled; updateData enables it only when the newest
			// link changes.
			blinkTimer = new System.Timers.Timer( 750 );
			blinkTimer.SynchronizingObject = this;
			blinkTimer.Elapsed += new ElapsedEventHandler( this.doBlink);
			blinkTimer.Enabled = false;

			// Polls once right away instead of waiting for the first timer interval.
			this.updateData();
		}

		private void dataTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			this.updateData();
		}

		private void quitMenuItem_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void aboutMenuItem_Click(object sender, System.EventArgs e)
		{
			AboutPanel aboutPanel = new AboutPanel();
			aboutPanel.TopMost = true;
			aboutPanel.Owner = this;
			aboutPanel.ShowDialog();
		}

		private void mainMenu_Popup(object sender, System.EventArgs e)
		{
			// Opening the menu is taken as the user having seen the update, so blinking stops.
			this.toggleBlink(false);
		}

		private void refreshMenuItem_Click(object sender, System.EventArgs e)
		{
			this.updateData();
		}

		private void homeMenuItem_Click(object sender, System.EventArgs e)
		{
			this.openURL( HOMEURL );
		}

		private void preferencesMenuItem_Click(object sender, System.EventArgs e)
		{
			// The panel reports accepted changes through OnSettingsUpdated, which routes them to
			// updateSettings.
			PreferencesPanel preferencePanel = new PreferencesPanel( this.settings );
			preferencePanel.OnSettingsUpdated += new PreferencesPanel.SettingsUpdatedEventHandler( onSettingsUpdated );
			preferencePanel.ShowDialog();
		}

		private void onSettingsUpdated(Object sender, SettingsUpdatedEventArgs e)
		{
			this.updateSettings( e.Settings );
		}
	}
}
