/*
 * Runs a desktop window that starts and stops a local media host process and then drives it over
 * HTTP on a loopback origin. Each action reads the config file the host writes, logs in with its
 * password to get a session cookie, and sends one JSON request carrying the local key header.
 * Dialogs for folders, pairing, device access and artwork share one panel helper and close after a
 * successful request. A background check finds updates, and installing one records a pending
 * installer and closes the window, whose closed handler saves whether hosting should resume and
 * then launches the installer.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;

namespace NorviDex;

internal sealed class LibraryWindow : Form
{
    /// <summary>
    /// Every HTTP call builds its URL from this origin, and StartCollection tells the launched host
    /// to listen on the same address and port, so the two must change together.
    /// </summary>
    private const string Origin = "http://127.0.0.1:19473";
    private readonly string directory = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Per-user state folder holding the host's config.json, the window's preference file and
    /// ui-state.json; Config, Welcome, preferences and update checks all read from here.
    /// </summary>
    private readonly string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hearth");
    private static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    private string PreferencePath => Path.Combine(state, "windows-updates.json");
    private readonly FlowLayoutPanel body = new();
    private readonly Label status = new();
    private readonly Label updateStatus = new();
    private readonly Button updateButton = new();
    private readonly CheckBox automatic = new();
    /// <summary>
    /// Cancelled when the window closes so an in-flight update check stops; CheckUpdate swallows
    /// the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    private readonly System.Windows.Forms.Timer timer = new();
    /// <summary>
    /// MinValue makes the first timer tick eligible for a check when no check has run yet, for
    /// example when automatic downloads were off at startup.
    /// </summary>
    private DateTime lastCheck = DateTime.MinValue;
    /// <summary>
    /// Only the process this window launched is shut down by StopCollection; a host started
    /// elsewhere is never touched here.
    /// </summary>
    private Process? ownedServer;
    /// <summary>
    /// Non-null once a downloaded update is waiting; CheckUpdate then stops checking and the update
    /// button switches to installing it.
    /// </summary>
    private ReadyUpdate? ready;
    /// <summary>
    /// Keeps the timer and the button from starting overlapping checks.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Loaded from preferences; when true, the Shown handler starts the collection once, clears the
    /// flag and saves it, so hosting resumes only on the first start after an update.
    /// </summary>
    private bool resumeHosting;
    /// <summary>
    /// Set when an install is confirmed, recording whether this window's host was running; the
    /// closed handler copies it into resumeHosting before saving.
    /// </summary>
    private bool restartHosting;
    /// <summary>
    /// Installer to launch after the window has closed; cleared if closing is cancelled, so nothing
    /// launches while the window stays open.
    /// </summary>
    private string? pendingInstaller;
    private readonly Color ground = ColorTranslator.FromHtml("#211d19");
    private readonly Color ink = ColorTranslator.FromHtml("#f3e8d4");

    /// <summary>
    /// Lays out controls top to bottom in one scrolling panel, so the order of the AddButton calls
    /// is the on-screen order.
    /// </summary>
    internal LibraryWindow()
    {
        Text = "NorviDex — Library host";
        ClientSize = new(640, 720);
        MinimumSize = new(560, 460);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new("Segoe UI", 10);
        BackColor = ground; ForeColor = ink;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        body.Dock = DockStyle.Fill;
        body.FlowDirection = FlowDirection.TopDown;
        body.WrapContents = false;
        body.AutoScroll = true;
        body.Padding = new(24);
        Controls.Add(body);
        body.Controls.Add(new Label { Text = "NorviDex", Font = new("Georgia", 28), Height = 62, Width = 560 });
        status.Text = "Use a private collection here, or open a home library in your browser.";
        status.Height = 52;
        body.Controls.Add(status);
        AddButton(body, "Open a private collection on this PC", StartCollection);
        AddButton(body, "Open Player && Photos", () => Open(Origin));
        AddButton(body, "Copy local sign-in password", () =>
        {
            // The status request runs first; if the config is missing or the host is unreachable
            // it throws, and the clipboard is left unchanged.
            Request("api/status", null, "GET");
            Clipboard.SetText(Value(Config(), "password"));
            Notice("Local sign-in password copied. Paste it into NorviDex. It cannot sign in through the remote listener.");
        });
        // Each kind gets its own button; only photos adds the read-only note, giving "Add photos
        // folder (read-only)" beside "Add music folder".
        foreach (var kind in new[] { "music", "movies", "photos" })
            AddButton(body, "Add " + kind + " folder" + (kind == "photos" ? " (read-only)" : ""), () => ChooseFolder(kind));
        AddButton(body, "Manage selected folders", ManageFolders);
        AddButton(body, "Review pairing requests", Pairing);
        AddButton(body, "Manage Photos device access", Permissions);
        AddButton(body, "Copy a one-use pairing invitation", () =>
        {
            Clipboard.SetText(Value(Request("api/admin/pairing/invitation", null, "POST"), "url"));
            Notice("Invitation copied. It expires in ten minutes and still requires approval here.");
        });
        AddButton(body, "Online artwork settings", Artwork);
        AddButton(body, "What is new in NorviDex", () => Welcome(true));
        AddButton(body, "Close this private collection", StopCollection);
        var remote = new TextBox { Width = 560, AccessibleName = "Home HTTPS URL or one-use invitation" };
        body.Controls.Add(remote);
        AddButton(body, "Connect to home in your browser", () =>
        {
            // Accepts only absolute https addresses with no user-info part; anything else throws,
            // and Safe turns that into a message box.
            if (!Uri.TryCreate(remote.Text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo != "")
                throw new Exception("Use a valid HTTPS home address or pairing invitation.");
            Open(uri.AbsoluteUri);
        });
        SetupUpdates();
        // Keeps every child of the main panel as wide as the panel less 64, but never narrower
        // than 200; a 640-wide panel gives 576.
        Resize += (_, _) => { foreach (Control child in body.Controls) child.Width = Math.Max(200, body.ClientSize.Width - 64); };
        // On first show a resize pass sizes the controls, the welcome dialog may appear, and
        // hosting resumes if requested. resumeHosting is cleared and saved even when starting
        // fails, because Safe catches the error. Then the minute timer starts, and an immediate
        // check runs if automatic downloads are on.
        Shown += async (_, _) => { OnResize(EventArgs.Empty); Safe(() => Welcome(false)); if (resumeHosting) { Safe(StartCollection); resumeHosting = false; Safe(SavePreferences); } timer.Start(); if (automatic.Checked) await CheckUpdate(); };
        // The host is stopped before the window closes; if stopping throws, the close is cancelled
        // and any pending install is dropped.
        FormClosing += (_, e) => { try { StopCollection(); } catch (Exception ex) { e.Cancel = true; pendingInstaller = null; restartHosting = false; Notice(ex.Message); } };
        // After close the timer and any update check stop; when an install was confirmed,
        // resumeHosting is saved from restartHosting before the installer opens, so the next start
        // can resume hosting.
        FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); cancel.Cancel(); if (pendingInstaller != null) Safe(() => { resumeHosting = restartHosting; SavePreferences(); Open(pendingInstaller); }); };
    }

    /// <summary>
    /// Builds a dictionary from alternating keys and values, so Map("path", p) gives one entry. An
    /// odd count throws on the missing value, and a repeated key throws from Add.
    /// </summary>
    private static Dictionary<string, object?> Map(params object?[] pairs)
    {
        var result = new Dictionary<string, object?>();
        for (var i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i]!, pairs[i + 1]);
        return result;
    }

    /// <summary>
    /// Returns the entry as text, or an empty string when the key is absent or the value converts
    /// to null.
    /// </summary>
    private static string Value(Dictionary<string, object?> source, string key) =>
        source.TryGetValue(key, out var value) ? Convert.ToString(value) ?? "" : "";

    /// <summary>
    /// Keeps only the dictionary items of a list entry; a missing key or a non-list value gives an
    /// empty array, and non-dictionary items are skipped.
    /// </summary>
    private static Dictionary<string, object?>[] Rows(Dictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out var value) || value is not System.Collections.IEnumerable values) return [];
        return values.Cast<object?>().OfType<Dictionary<string, object?>>().ToArray();
    }

    /// <summary>
    /// Only a real boolean counts; a missing key or a value of another type, such as the string
    /// "true", gives the fallback.
    /// </summary>
    private static bool Flag(Dictionary<string, object?> source, string key, bool fallback = false) =>
        source.TryGetValue(key, out var value) && value is bool flag ? flag : fallback;

    /// <summary>
    /// Shell execution opens URLs in the default browser and files with their associated handler,
    /// which is how the installer is launched.
    /// </summary>
    private static void Open(string address) =>
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });

    private void Notice(string text) =>
        MessageBox.Show(this, text, "NorviDex", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Every button action runs through here, so an exception from a request, a file or validation
    /// becomes a message box instead of escaping the event handler.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); }
        catch (Exception exception) { Notice(exception.Message); }
    }

    /// <summary>
    /// Returns the button so callers can keep it, as Welcome does to make one the dialog's cancel
    /// button.
    /// </summary>
    private Button AddButton(FlowLayoutPanel panel, string text, Action action)
    {
        var button = new Button
        {
            Text = text, Width = 520, Height = 38,
            BackColor = ColorTranslator.FromHtml("#443427"), ForeColor = ink,
            FlatStyle = FlatStyle.Flat, Margin = new(3, 4, 3, 4)
        };
        button.Click += (_, _) => Safe(action);
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Reads config.json from disk on each call, so values the host has changed are picked up; a
    /// missing file throws a message asking the user to open a collection first.
    /// </summary>
    private Dictionary<string, object?> Config()
    {
        var path = Path.Combine(state, "config.json");
        if (!File.Exists(path)) throw new Exception("Open a private collection first.");
        return WindowsUpdates.Decode(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>
    /// Sends one blocking request and returns the body text. Redirects are not followed, and any
    /// non-success status throws. The local key header is added only when a key is given, and only
    /// POST carries a body, which defaults to an empty JSON object.
    /// </summary>
    private static string Http(string route, string method, string? body, CookieContainer cookies, string? key = null, int timeout = 10000)
    {
        using var handler = new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) };
        using var request = new HttpRequestMessage(new(method), Origin + "/" + route);
        if (key != null) request.Headers.TryAddWithoutValidation("x-hearth-local-key", key);
        if (method == "POST") request.Content = new StringContent(body ?? "{}", Encoding.UTF8, "application/json");
        using var response = client.SendAsync(request).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call logs in afresh, posting the config password to the login route into a new cookie
    /// jar. The real request then reuses those cookies plus the local key, and an empty reply body
    /// becomes an empty map.
    /// </summary>
    private Dictionary<string, object?> Request(string route, Dictionary<string, object?>? data = null, string method = "POST")
    {
        var config = Config();
        var cookies = new CookieContainer();
        Http("api/login", "POST", WindowsUpdates.Json.Serialize(Map("password", Value(config, "password"))), cookies);
        var response = Http(route, method, WindowsUpdates.Json.Serialize(data ?? Map()), cookies, Value(config, "local_key"));
        return string.IsNullOrEmpty(response) ? Map() : WindowsUpdates.Decode(response);
    }

    private void StartCollection()
    {
        // Returns at once if the process this window started is still running.
        if (ownedServer is { HasExited: false }) return;
        // A reply from the port means some other host owns it, so starting is refused. Only
        // connection failures and timeouts fall through to launch a new process. An error status
        // is a reply too: EnsureSuccessStatusCode throws it without an inner exception.
        try { Http("api/auth/mode", "GET", null, new(), timeout: 1000); throw new Exception("A NorviDex host is already running. Use its existing console."); }
        catch (HttpRequestException error) when (error.InnerException == null) { throw new Exception("A NorviDex host is already running. Use its existing console."); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        // Launches the host from the application folder, bound to loopback in local-only mode,
        // with no console window.
        ownedServer = Process.Start(new ProcessStartInfo(Path.Combine(directory, "hearth.exe"), "--listen 127.0.0.1:19473 --local-only")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory });
        var ready = false;
        // Polls up to 50 times with a 150 ms pause before each probe, roughly 7.5 seconds plus
        // probe time. Only a successful reply ends the wait; failures keep polling, and an exited
        // process throws at once.
        for (var index = 0; index < 50; index++)
        {
            Thread.Sleep(150);
            if (ownedServer.HasExited) throw new Exception("The collection could not start. See the included Windows setup guide.");
            try { Http("api/auth/mode", "GET", null, new(), timeout: 500); ready = true; break; } catch (HttpRequestException) { continue; } catch (TaskCanceledException) { continue; }
        }
        if (!ready) throw new Exception("NorviDex did not become ready. Close and retry the private collection.");
        status.Text = "Private collection · This PC only.";
    }

    private void StopCollection()
    {
        // Does nothing unless this window's own host is running.
        if (ownedServer is not { HasExited: false }) return;
        Request("api/admin/shutdown");
        // Gives the process 8 seconds after the shutdown request; on timeout the handle is kept,
        // so a later call can try again.
        if (!ownedServer.WaitForExit(8000)) throw new Exception("NorviDex is still stopping. Keep this window open and try again.");
        ownedServer.Dispose();
        ownedServer = null;
        status.Text = "Hosting is off. Your originals stay on your drives.";
    }

    /// <summary>
    /// Each kind posts the chosen path to its own roots route; a cancelled picker sends nothing.
    /// </summary>
    private void ChooseFolder(string kind)
    {
        using var dialog = new FolderBrowserDialog { Description = "Select a " + kind + " folder. Originals remain read-only." };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var route = kind == "music" ? "api/roots" : kind == "movies" ? "api/video/roots" : "api/archive/photos/roots";
        Request(route, Map("path", dialog.SelectedPath));
        status.Text = "Selected " + kind + " folder. NorviDex is scanning it.";
    }

    /// <summary>
    /// Creates a child form styled like the main window and returns its scrolling top-down panel
    /// through the out parameter; callers fill the panel and dispose the form.
    /// </summary>
    private Form Dialog(string title, out FlowLayoutPanel panel)
    {
        var dialog = new Form { Text = title, ClientSize = new(600, 440), MinimumSize = new(480, 320), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Font = Font, BackColor = ground, ForeColor = ink, AutoScaleMode = AutoScaleMode.Dpi, Icon = Icon };
        panel = new() { Dock = DockStyle.Fill, Padding = new(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        dialog.Controls.Add(panel);
        return dialog;
    }

    /// <summary>
    /// A zero maximum height with a fixed maximum width makes the auto-sized label wrap at that
    /// width and grow downward.
    /// </summary>
    private static void AddText(FlowLayoutPanel panel, string text, int width = 520) =>
        panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new(width, 0), Margin = new(3, 8, 3, 12) });

    private void ManageFolders()
    {
        // The status request has to succeed first, but the folder lists are read from config.json,
        // not from its reply.
        Request("api/status", null, "GET");
        var config = Config();
        var folders = new List<Dictionary<string, object?>>();
        foreach (var kind in new[] { "music", "movies", "photos" })
        {
            // Each kind is stored under its own key, and folders are added in the same order as
            // the combo box items, so SelectedIndex picks the matching folder.
            var key = kind == "music" ? "roots" : kind == "movies" ? "video_roots" : "photo_roots";
            if (config.TryGetValue(key, out var value) && value is System.Collections.IEnumerable paths)
                foreach (var path in paths) folders.Add(Map("kind", kind, "path", Convert.ToString(path)));
        }
        if (folders.Count == 0) { Notice("No folders selected. Add a Music, Movies or Photos folder first."); return; }
        using var dialog = Dialog("Selected folders", out var panel);
        var select = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var folder in folders)
        {
            var path = Value(folder, "path");
            // Availability is checked on this PC when the dialog opens, so an unplugged drive
            // shows as "movies: D:\Films · Missing or disconnected".
            select.Items.Add(Value(folder, "kind") + ": " + path + " · " + (Directory.Exists(path) ? "Available" : "Missing or disconnected"));
        }
        select.SelectedIndex = 0;
        panel.Controls.Add(select);
        AddText(panel, "Change the selected location or remove it from NorviDex. Original files stay on your drives.");
        AddButton(panel, "Change location…", () =>
        {
            var folder = folders[select.SelectedIndex];
            using var picker = new FolderBrowserDialog();
            if (picker.ShowDialog(dialog) != DialogResult.OK) return;
            // A change sends the old kind and path together with the replacement folder.
            Request("api/admin/library/folders/change", Map("kind", Value(folder, "kind"), "path", Value(folder, "path"), "replacement", picker.SelectedPath));
            dialog.Close();
        });
        AddButton(panel, "Remove from library", () =>
        {
            if (MessageBox.Show(dialog, "Remove this selection and its index? Your original files will be kept.", "Remove folder", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            var folder = folders[select.SelectedIndex];
            // Removal uses the same route as a change but sends no replacement field.
            Request("api/admin/library/folders/change", Map("kind", Value(folder, "kind"), "path", Value(folder, "path")));
            dialog.Close();
        });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Only approval is offered: the button sends the selected request's id, the typed confirmation
    /// code and approve set to true.
    /// </summary>
    private void Pairing()
    {
        var requests = Rows(Request("api/admin/pairing/pending"), "requests");
        if (requests.Length == 0) { Notice("No pending pairing requests."); return; }
        using var dialog = Dialog("Approve device", out var panel);
        var select = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
        // Labels are added in request order, so SelectedIndex indexes requests directly.
        foreach (var request in requests) select.Items.Add(Value(request, "label"));
        select.SelectedIndex = 0;
        panel.Controls.Add(select);
        AddText(panel, "Compare the code with the requesting device before approving. Photos access is granted separately.");
        var code = new TextBox { Width = 520, AccessibleName = "Matching confirmation code" };
        panel.Controls.Add(code);
        AddButton(panel, "Approve matching device", () =>
        {
            Request("api/admin/pairing/approve", Map("id", Value(requests[select.SelectedIndex], "id"), "confirmation", code.Text, "approve", true));
            dialog.Close();
        });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds one checkbox and save button per paired device; each save posts that device's id with
    /// its photos choice and files always false.
    /// </summary>
    private void Permissions()
    {
        var devices = Rows(Request("api/security/devices", null, "GET"), "devices");
        if (devices.Length == 0) { Notice("No paired devices yet."); return; }
        using var dialog = Dialog("Personal library access", out var panel);
        foreach (var device in devices)
        {
            AddText(panel, Value(device, "label") + " · " + Value(device, "kind"));
            // Starts checked only when the device's personal_access list contains "photos"; a
            // missing or non-list value leaves it unchecked.
            var photos = device.TryGetValue("personal_access", out var value) && value is System.Collections.IEnumerable items && items.Cast<object?>().Any(x => Convert.ToString(x) == "photos");
            var toggle = new CheckBox { Text = "Photos", Checked = photos, AutoSize = true };
            panel.Controls.Add(toggle);
            // Each lambda captures its own loop's device and toggle, so every button saves only
            // its own row.
            AddButton(panel, "Save access", () =>
            {
                Request("api/admin/archive/permissions", Map("device", Value(device, "id"), "photos", toggle.Checked, "files", false));
                Notice("Access updated. Previously downloaded copies cannot be recalled.");
            });
        }
        dialog.ShowDialog(this);
    }

    private void Artwork()
    {
        // Uses POST, because Request defaults to it when no method is given.
        var settings = Request("api/admin/artwork/settings");
        using var dialog = Dialog("Online artwork", out var panel);
        AddText(panel, "Local art works offline. Online lookups send media titles and artists to providers. Photos, personal files and folder paths are never sent.");
        var music = new CheckBox { Text = "MusicBrainz / Cover Art Archive", AutoSize = true, Checked = Flag(settings, "music") };
        var movies = new CheckBox { Text = "TMDB movie posters", AutoSize = true, Checked = Flag(settings, "movies") };
        panel.Controls.Add(music); panel.Controls.Add(movies);
        AddText(panel, "Contact email or project URL for MusicBrainz");
        var contact = new TextBox { Width = 520, Text = Value(settings, "contact"), AccessibleName = "Contact email or project URL for MusicBrainz" };
        panel.Controls.Add(contact);
        AddText(panel, "TMDB token (blank keeps the saved token)");
        // Starts empty and is sent exactly as typed, alongside the separate clear flag.
        var token = new TextBox { Width = 520, UseSystemPasswordChar = true, AccessibleName = "TMDB API Read Access Token" };
        panel.Controls.Add(token);
        var clear = new CheckBox { Text = "Delete saved TMDB token", AutoSize = true };
        panel.Controls.Add(clear);
        AddButton(panel, "Save", () =>
        {
            Request("api/admin/artwork/configure", Map("music", music.Checked, "movies", movies.Checked, "contact", contact.Text, "tmdb_token", token.Text, "clear_token", clear.Checked));
            dialog.Close();
        });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// At startup this returns early when ui-state.json records an acknowledged version at least
    /// equal to welcome.json's; replay ignores that. If the stored version is 1.4.0 and the release
    /// is 1.4.0, nothing shows, but a stored 1.3.2 shows the dialog.
    /// </summary>
    private void Welcome(bool replay)
    {
        var release = WindowsUpdates.Decode(File.ReadAllText(Path.Combine(directory, "welcome.json"), Encoding.UTF8));
        var version = Value(release, "version");
        var uiPath = Path.Combine(state, "ui-state.json");
        var ui = Map();
        // Read failures and argument errors leave the empty map, so a first run counts as never
        // acknowledged.
        try { ui = WindowsUpdates.Decode(File.ReadAllText(uiPath, Encoding.UTF8)); } catch (IOException) { } catch (ArgumentException) { }
        if (!replay
            && Version.TryParse(Value(ui, "lastWelcomeVersion"), out var acknowledged)
            && acknowledged >= new Version(version)) return;
        // Checked before ui-state.json is written below, so a first run with no config still gets
        // the welcome section, while replays and returning users get the update section.
        var returning = File.Exists(uiPath) || File.Exists(Path.Combine(state, "config.json"));
        var section = replay || returning ? "update" : "welcome";
        var content = (Dictionary<string, object?>)release[section]!;
        using var dialog = Dialog("NorviDex " + version, out var panel);
        dialog.ClientSize = new(600, 580);
        panel.Controls.Add(new Label { Text = Value(content, "title"), Font = new("Georgia", 24), AutoSize = true, MaximumSize = new(520, 0) });
        AddText(panel, Value(content, "description"));
        foreach (var feature in Rows(content, "features"))
        {
            AddText(panel, Value(feature, "title"));
            AddText(panel, Value(feature, "body"));
        }
        AddText(panel, "Sign in on the web to see your account and linked libraries. Connecting the Windows player still uses a home-library invitation and approval.");
        AddButton(panel, "Sign in on the web", () => { Open("https://app.example/app/"); dialog.Close(); });
        dialog.CancelButton = AddButton(panel, "Continue locally", dialog.Close);
        dialog.ShowDialog(this);
        // The stored version is raised, never lowered: replaying release 1.4.0 with 1.5.0 already
        // stored keeps 1.5.0.
        if (!Version.TryParse(Value(ui, "lastWelcomeVersion"), out var previous) || previous < new Version(version))
            ui["lastWelcomeVersion"] = version;
        WriteJson(uiPath, ui);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then replaces or moves it into
    /// place, so readers see an old or new whole file. The finally removes the temporary file if
    /// any step failed.
    /// </summary>
    private static void WriteJson(string path, Dictionary<string, object?> value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, WindowsUpdates.Json.Serialize(value), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private void SavePreferences()
    {
        // Only the two flags are stored; the file is rewritten when the checkbox changes and
        // around a hosting resume or an install.
        WriteJson(PreferencePath, Map("automatic", automatic.Checked, "resumeHosting", resumeHosting));
    }

    private void SetupUpdates()
    {
        // A missing or unreadable preference file leaves the defaults: automatic downloads on,
        // resume off.
        var preferences = Map();
        try { preferences = WindowsUpdates.Decode(File.ReadAllText(PreferencePath, Encoding.UTF8)); }
        catch (IOException) { }
        catch (ArgumentException) { }
        // Set before the CheckedChanged handler is attached below, so loading does not write the
        // file back.
        automatic.Checked = Flag(preferences, "automatic", true);
        resumeHosting = Flag(preferences, "resumeHosting", false);

        var panel = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 126, Padding = new(24, 8, 24, 12), ColumnCount = 2, RowCount = 2 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        updateStatus.Text = "NorviDex " + CurrentVersion;
        updateStatus.AutoSize = true;
        updateStatus.Dock = DockStyle.Fill;
        updateStatus.AccessibleName = "Update status";
        updateButton.Text = "Check for updates";
        updateButton.AutoSize = true;
        updateButton.MinimumSize = new(170, 38);
        updateButton.Dock = DockStyle.Top;
        updateButton.BackColor = ColorTranslator.FromHtml("#cfad6e");
        updateButton.ForeColor = ground;
        updateButton.FlatStyle = FlatStyle.Flat;
        automatic.Text = "Download updates automatically";
        automatic.AutoSize = true;
        automatic.Dock = DockStyle.Fill;
        automatic.AccessibleDescription = "Downloads in the background. Installation waits until you choose to restart.";
        automatic.CheckedChanged += (_, _) => Safe(SavePreferences);
        panel.Controls.Add(updateStatus, 0, 0);
        panel.Controls.Add(updateButton, 1, 0);
        panel.Controls.Add(automatic, 0, 1);
        panel.SetColumnSpan(automatic, 2);
        Controls.Add(panel);

        // With no ready update the button runs a check. With one, it verifies the download against
        // the public key in release.json and asks for confirmation. It then records whether
        // hosting was running and the installer path, and closes the window so the closed handler
        // can launch it.
        updateButton.Click += async (_, _) =>
        {
            if (ready == null) { await CheckUpdate(); return; }
            Safe(() =>
            {
                var release = WindowsUpdates.Decode(File.ReadAllText(Path.Combine(directory, "release.json"), Encoding.UTF8));
                WindowsUpdates.VerifyDownload(ready, Value(release, "updatePublicKeyXml"));
                if (MessageBox.Show(this, "Install the update and reopen NorviDex? Listening and hosting will pause briefly. Your collection and settings will be kept.", "Update NorviDex", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                restartHosting = ownedServer is { HasExited: false };
                pendingInstaller = ready.Path;
                Close();
            });
        };
        timer.Interval = 60_000;
        // Ticks every minute but checks only when automatic downloads are on and six hours have
        // passed; a check at 09:00 makes the next run on the first tick at or after 15:00.
        timer.Tick += async (_, _) => { if (automatic.Checked && DateTime.UtcNow - lastCheck >= TimeSpan.FromHours(6)) await CheckUpdate(); };
    }

    private async Task CheckUpdate()
    {
        // Skips when a check is running or an update is already waiting, so a found update is
        // never replaced.
        if (checking || ready != null) return;
        checking = true; lastCheck = DateTime.UtcNow; updateButton.Enabled = false;
        updateStatus.Text = "Checking for updates in the background…";
        try
        {
            ready = await WindowsUpdates.Check(Path.Combine(directory, "release.json"), state, cancel.Token);
            // The window may have closed during the await, so controls are touched only while it
            // still exists; cancellation stays silent and other failures show the offline message.
            if (IsDisposed) return;
            updateStatus.Text = ready == null ? "NorviDex " + CurrentVersion + " is up to date." : "Version " + ready.Version + " is ready. Install when it suits you.";
            if (ready != null) updateButton.Text = "Install and reopen";
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (!IsDisposed) updateStatus.Text = "Could not check for updates. Try again when you are online."; }
        finally { checking = false; if (!IsDisposed) updateButton.Enabled = true; }
    }
}
