/*
 * Drives the notifier form end to end against a local HTTP server. The constructor deletes
 * settings.xml, starts a loopback listener and makes it the default web proxy. Requests that use
 * that proxy reach Serve, which answers with whatever feed holds at that moment. Each test sets
 * feed and may write settings.xml, then calls Start. It inspects the form's private menu, timers
 * and settings through reflection by field name. Dispose closes the form, stops the listener and
 * deletes settings.xml again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TattleTale;
using Xunit;
using Notifier = TattleTale.TattleTale;

// The tests share settings.xml in Application.StartupPath, so they run one at a time: all in one class.
public class TattleTaleTests : IDisposable
{
	private static readonly string SettingsPath = Path.Combine(Application.StartupPath, "settings.xml");
	private static readonly string Version = typeof(Notifier).Assembly.GetName().Version.ToString();

	/// <summary>
	/// Port 0 lets the OS pick a free port; the constructor reads the chosen port back from
	/// LocalEndpoint.
	/// </summary>
	private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
	private volatile string feed; // null answers 404
	private Notifier form;

	public TattleTaleTests()
	{
		File.Delete(SettingsPath);
		listener.Start();
		// Requests sent through the default proxy arrive at this listener whatever host their URL
		// names.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
		// The thread runs in the background so that a blocked AcceptTcpClient cannot keep the
		// process alive.
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Dispose()
	{
		if (form != null)
			form.Dispose();
		// Stopping the listener makes the pending AcceptTcpClient throw, which ends Serve.
		listener.Stop();
		File.Delete(SettingsPath);
	}

	// Answers every request, proxy-form ones included, with the current feed.
	private void Serve()
	{
		try
		{
			while (true)
				using (TcpClient client = listener.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					StreamReader reader = new StreamReader(stream);
					// Skips the request line and headers up to the blank line; any request body is
					// ignored.
					while (!string.IsNullOrEmpty(reader.ReadLine())) { }
					// Feed is read once, so the status line and the body agree even if a test
					// changes it mid-request.
					string body = feed;
					byte[] data = Encoding.UTF8.GetBytes(body ?? "");
					// For example, a 120-byte feed gives 200 with Content-Length: 120, while null
					// gives 404 with an empty body.
					byte[] head = Encoding.ASCII.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
						+ "\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: " + data.Length + "\r\n\r\n");
					stream.Write(head, 0, head.Length);
					stream.Write(data, 0, data.Length);
				}
		}
		catch (Exception) { } // the listener was stopped
	}

	/// <summary>
	/// Wraps the items in an RSS 1.0 RDF document that declares the dc namespace used for creators.
	/// </summary>
	private static string Feed(params string[] items) =>
		"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\""
		+ " xmlns=\"http://purl.org/rss/1.0/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" + string.Concat(items) + "</rdf:RDF>";

	/// <summary>
	/// Leaves out dc:creator when creator is null; the first two tests show the form skipping such
	/// items.
	/// </summary>
	private static string Item(string title, string creator = null) =>
		"<item><title>" + title + "</title><link>http://news.example/" + Uri.EscapeDataString(title) + "</link>"
		+ (creator == null ? "" : "<dc:creator>" + creator + "</dc:creator>") + "</item>";

	/// <summary>
	/// Writes the element layout XmlSerializer uses for ApplicationSettings, with TrimTitle always
	/// true.
	/// </summary>
	private static void WriteSettings(string version, int interval, bool showSource) =>
		File.WriteAllText(SettingsPath, "<?xml version=\"1.0\"?>\n<ApplicationSettings><DataInterval>" + interval
			+ "</DataInterval><ShowSource>" + (showSource ? "true" : "false") + "</ShowSource><TrimTitle>true</TrimTitle><Version>"
			+ version + "</Version></ApplicationSettings>");

	/// <summary>
	/// If a private field is renamed, GetField returns null and this throws a
	/// NullReferenceException.
	/// </summary>
	private static T Field<T>(object owner, string name) =>
		(T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

	private Notifier Start()
	{
		// The form is kept in a field so that Dispose closes it even when an assertion fails.
		form = new Notifier();
		form.Show();
		return form;
	}

	/// <summary>
	/// Lists the context menu's entry texts in order, with feed items first.
	/// </summary>
	private Menu.MenuItemCollection Items => Field<ContextMenu>(form, "mainMenu").MenuItems;
	private string[] Texts => Items.Cast<MenuItem>().Select(item => item.Text).ToArray();
	private TattleTaleMenuItem[] FeedItems => Items.OfType<TattleTaleMenuItem>().ToArray();
	private bool Blinking => Field<System.Timers.Timer>(form, "blinkTimer").Enabled;
	private System.Timers.Timer DataTimer => Field<System.Timers.Timer>(form, "dataTimer");
	/// <summary>
	/// Entry names a private MenuItem field; PerformClick runs its Click handlers on this thread.
	/// </summary>
	private void Click(string entry) => Field<MenuItem>(form, entry).PerformClick();

	// Clicks a menu entry that opens a modal dialog, and acts on the dialog from a timer while it is shown.
	private void Dialog<T>(string entry, Action<T> act) where T : Form
	{
		Exception error = null;
		// A Forms timer ticks on this thread, so it still fires inside the modal dialog's message
		// loop while Click is blocked.
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (sender, e) =>
		{
			// Ticks that come before the dialog is visible find nothing and wait for the next
			// tick.
			T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
			if (dialog == null)
				return;
			// The timer is stopped first, so act runs only once.
			timer.Stop();
			try { act(dialog); }
			catch (Exception ex) { error = ex; dialog.Close(); }
		};
		timer.Start();
		Click(entry);
		timer.Dispose();
		if (error != null)
			throw error;
	}

	/// <summary>
	/// Button is the panel's field name, either okButton or cancelButton.
	/// </summary>
	private void SetPreferences(int minutes, bool showSource, string button) =>
		Dialog<PreferencesPanel>("preferencesMenuItem", panel =>
		{
			Field<NumericUpDown>(panel, "intervalUpDown").Value = minutes;
			Field<CheckBox>(panel, "showSourceCheckBox").Checked = showSource;
			Field<Button>(panel, button).PerformClick();
		});

	[Fact]
	public void StartListsCompleteItemsInFeedOrder()
	{
		feed = Feed(Item("Skipped, no creator"), Item("A title of more than thirty-five characters", "alice"), Item("Short", "bob"));
		Start();
		// The first item has no creator and is left out. The long title keeps its first 34
		// characters plus "...", and each kept item shows its creator in angle brackets. A "-"
		// separator follows the items.
		Assert.Equal(new[] { "A title of more than thirty-five c... <alice>", "Short <bob>", "-" }, Texts.Take(3));
	}

	[Fact]
	public void NoDataLoadedWhenFeedIsUnreadableOrHasNoCompleteItem()
	{
		// Feed is still null here, so the first load gets a 404.
		Start(); // 404
		Assert.Equal("No Data Loaded", Texts[0]);
		feed = Feed(Item("No creator"));
		Click("refreshMenuItem");
		Assert.Equal(new[] { "No Data Loaded", "-" }, Texts.Take(2));
	}

	[Fact]
	public void RefreshChecksNewItemsAndBlinksUntilMenuOpens()
	{
		feed = Feed(Item("Old", "bob"));
		Start();
		feed = Feed(Item("New", "alice"), Item("Old", "bob"));
		Click("refreshMenuItem");
		Assert.True(Blinking);
		Assert.Equal(new[] { true, false }, FeedItems.Select(item => item.Checked));
		// Raising OnPopup by reflection acts as the user opening the menu.
		typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(Field<ContextMenu>(form, "mainMenu"), new object[] { EventArgs.Empty });
		Assert.False(Blinking);
	}

	[Fact]
	public void RefreshOfUnchangedFeedWithSkippedFirstItemDoesNotBlink()
	{
		feed = Feed(Item("No creator"), Item("Old", "bob"));
		Start();
		// The same complete items come back, so no blink starts even though a skipped item comes
		// first.
		Click("refreshMenuItem");
		Assert.False(Blinking);
	}

	[Fact]
	public void PollingUpdatesTheMenuOnlyOnTheFormsThread()
	{
		// Sets a 100 ms poll interval, which is loaded because the version matches.
		WriteSettings(Version, 100, true);
		feed = Feed(Item("Old", "bob"));
		Start();
		feed = Feed(Item("New", "alice"), Item("Old", "bob"));
		// Sleeping keeps the form's thread busy, so polls cannot change the menu yet.
		Thread.Sleep(1000); // polls wait while the form's thread is busy
		Assert.Equal("Old <bob>", Texts[0]);
		// Pumps messages for at most about 5 seconds (50 × 100 ms), until New is listed first.
		for (int i = 0; i < 50 && Texts[0] != "New <alice>"; i++)
		{
			Application.DoEvents();
			Thread.Sleep(100);
		}
		Assert.Equal(new[] { "New <alice>", "Old <bob>" }, Texts.Take(2));
		Assert.True(Blinking);
	}

	[Fact]
	public void OpeningCheckedItemClearsItsCheck()
	{
		feed = Feed(Item("News", "bob"));
		Start();
		FeedItems[0].Checked = true;
		FeedItems[0].PerformClick();
		Assert.False(FeedItems[0].Checked);
	}

	[Theory]
	[InlineData("this version", 600000)]
	[InlineData("0.0.0.1", 900000)]
	[InlineData(null, 900000)] // corrupt
	public void StartLoadsOnlySettingsOfThisVersion(string version, int expectedInterval)
	{
		// Null writes a truncated file that cannot be parsed.
		if (version == null)
			File.WriteAllText(SettingsPath, "<ApplicationSettings><DataInterval>");
		else
			WriteSettings(version == "this version" ? Version : version, 600000, false);
		Start();
		ApplicationSettings settings = Field<ApplicationSettings>(form, "settings");
		Assert.Equal(expectedInterval, settings.DataInterval);
		// ShowSource can be false only if it came from the written file.
		Assert.Equal(expectedInterval == 900000, settings.ShowSource);
	}

	[Fact]
	public void StartWithPollingOffShowsFeedOnceAndDoesNotPoll()
	{
		WriteSettings(Version, 0, true);
		feed = Feed(Item("News", "bob"));
		Start();
		Assert.Equal("News <bob>", Texts[0]);
		// An interval of 0 leaves the data timer off, though the feed was still read once at
		// start.
		Assert.False(DataTimer.Enabled);
	}

	[Fact]
	public void ExitWritesSettingsOnlyWhenChanged()
	{
		WriteSettings(Version, 600000, true);
		string unchanged = File.ReadAllText(SettingsPath);
		Start();
		Click("quitMenuItem");
		// Settings that were loaded and not changed are not written back, so the file stays
		// identical.
		Assert.Equal(unchanged, File.ReadAllText(SettingsPath));

		File.Delete(SettingsPath);
		Start(); // new defaults were never saved
		Click("quitMenuItem");
		// Fresh defaults start as changed, so quitting writes them with this assembly's version.
		Assert.Contains("<Version>" + Version + "</Version>", File.ReadAllText(SettingsPath));
	}

	[Fact]
	public void PreferencesOkAppliesAndSavesCancelChangesNothing()
	{
		feed = Feed(Item("News", "bob"));
		Start();
		SetPreferences(5, false, "cancelButton");
		Assert.Equal("News <bob>", Texts[0]);
		// Cancel sends no settings, so neither the menu nor the file changes.
		Assert.False(File.Exists(SettingsPath));

		SetPreferences(5, false, "okButton");
		Assert.Equal("News", Texts[0]);
		// 5 minutes × 60000 gives 300000 ms.
		Assert.Equal(300000, DataTimer.Interval);
		Assert.Contains("<ShowSource>false</ShowSource>", File.ReadAllText(SettingsPath));
	}

	[Fact]
	public void PreferencesTurnPollingOffAndBackOn()
	{
		Start();
		SetPreferences(0, true, "okButton");
		// 0 minutes gives a DataInterval of 0, which turns the data timer off.
		Assert.False(DataTimer.Enabled);
		SetPreferences(15, true, "okButton");
		Assert.True(DataTimer.Enabled);
	}

	[Fact]
	public void AboutShowsVersionAndOkClosesIt()
	{
		Start();
		AboutPanel about = null;
		string text = null;
		Dialog<AboutPanel>("aboutMenuItem", panel =>
		{
			about = panel;
			text = Field<Label>(panel, "versionLabel").Text;
			Field<Button>(panel, "okButton").PerformClick();
		});
		Assert.Contains(Version, text);
		// The OK button's DialogResult.OK closes the modal dialog.
		Assert.False(about.Visible);
	}
}
