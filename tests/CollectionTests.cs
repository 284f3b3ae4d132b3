using System.Diagnostics;
using System.Net;
using static NorviDex.Tests.Driver;

namespace NorviDex.Tests;

/// <summary>The collection jobs, through the window and the hearth stand-in it starts.</summary>
public class CollectionTests
{
    /// <summary>
    /// Find matches a button's Text or AccessibleName, so renaming this button in the window breaks
    /// every test here.
    /// </summary>
    private const string Open = "Open a private collection on this PC";

    /// <summary>
    /// Each call gives a new, empty, uniquely named folder under the temp path, so every added
    /// folder exists as a directory and differs from the others.
    /// </summary>
    private static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The steps run after the window is shown and the open button is clicked; Run closes the
    /// window when they finish.
    /// </summary>
    private static void Collection(Action<LibraryWindow> steps) => Run(window =>
    {
        Click(window, Open);
        steps(window);
    });

    [Fact]
    public void OpeningStartsTheServerUnlessAnotherHostAnswers()
    {
        Reset();
        Collection(window =>
        {
            Assert.NotNull(Find<Label>(window, "Private collection · This PC only."));
            Assert.True(Answering());
        });

        Reset();
        // A hearth process started by hand takes port 19473 first, so in the run below the window
        // finds a host that already answers.
        using var other = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "hearth.exe") + "\" --listen 127.0.0.1:19473 --local-only") { UseShellExecute = false });
        try
        {
            Run(window =>
            {
                // Until keeps pumping the window's messages while it waits for the other process
                // to start listening.
                Until(Answering);
                // Dismisses the message the window shows on finding the other host; that message
                // is the only entry Seen should hold.
                Answer("OK");
                Click(window, Open);
                Assert.Null(Find<Label>(window, "Private collection · This PC only."));
            });
        }
        finally { other.Kill(); }
        // The second Reset cleared Seen, so only the dialogs of the second run are listed.
        Assert.Equal(new[] { "A NorviDex host is already running. Use its existing console." }, Seen);
    }

    [Fact]
    public void ClosingStopsTheServerAndSoDoesClosingTheWindow()
    {
        Reset();
        Collection(window =>
        {
            Click(window, "Close this private collection");
            Assert.NotNull(Find<Label>(window, "Hosting is off. Your originals stay on your drives."));
            Assert.False(Answering());
            Click(window, Open);
            Assert.True(Answering());
        });
        // Run has returned, so the window is closed; hosting must have stopped with it.
        Assert.False(Answering());
    }

    [Fact]
    public void PasswordIsCopied()
    {
        Reset();
        // Dismisses the message box confirming the copy, whose text ends up in Said.
        Answer("OK");
        Collection(window =>
        {
            Click(window, "Copy local sign-in password");
            Assert.Equal(Config()["password"], Clipboard.GetText());
        });
        Assert.Contains("Local sign-in password copied.", Said);
    }

    [Fact]
    public void EachKindOfFolderLandsInItsList()
    {
        Reset();
        var folders = new[] { Folder(), Folder(), Folder() };
        Collection(window =>
        {
            // Zip pairs each button suffix with a folder in order, e.g. "movies folder" with
            // folders[1], which must land in video_roots.
            foreach (var (kind, folder) in new[] { "music folder", "movies folder", "photos folder (read-only)" }.Zip(folders, (kind, folder) => (kind, folder)))
            {
                // Queued before the click, so the folder dialog that opens gets Pick and then OK.
                Answer("OK", Pick(folder));
                Click(window, "Add " + kind);
            }
            Assert.NotNull(Find<Label>(window, "Selected photos folder. NorviDex is scanning it."));
        });
        var config = Config();
        Assert.Equal(new[] { folders[0] }, List(config, "roots"));
        Assert.Equal(new[] { folders[1] }, List(config, "video_roots"));
        Assert.Equal(new[] { folders[2] }, List(config, "photo_roots"));
    }

    [Fact]
    public void FolderLocationChangesAndIsRemoved()
    {
        Reset();
        var (first, second) = (Folder(), Folder());
        Collection(window =>
        {
            Answer("OK", Pick(first));
            Click(window, "Add movies folder");
            // Queue order: the manage dialog gets "Change location…", then the folder dialog that
            // follows picks the second folder.
            Answer("Change location…");
            Answer("OK", Pick(second));
            Click(window, "Manage selected folders");
            // The replacement takes the old entry's place, so the list holds only the second
            // folder.
            Assert.Equal(new[] { second }, List(Config(), "video_roots"));
            Answer("Remove from library");
            Answer("OK");
            Click(window, "Manage selected folders");
        });
        Assert.Empty(List(Config(), "video_roots"));
    }

    [Fact]
    public void InvitationIsCopiedAndUsableOnce()
    {
        Reset();
        Answer("OK");
        Collection(window =>
        {
            Click(window, "Copy a one-use pairing invitation");
            var url = Clipboard.GetText();
            Assert.StartsWith("http://127.0.0.1:19473/pair/", url);
            // The first use of the invitation returns a reply with a confirmation code.
            Assert.Contains("code", new WebClient().DownloadString(url + "?label=Phone"));
            // The same URL used again is refused with an error status, which WebClient raises as
            // WebException.
            Assert.Throws<WebException>(() => new WebClient().DownloadString(url + "?label=Phone"));
        });
    }

    [Fact]
    public void DeviceIsApprovedOnlyWithItsCode()
    {
        Reset();
        Answer("OK");
        // The first approve dialog gets a wrong code; the window's error message, answered by the
        // next OK, must mention 400 (Bad Request).
        Answer("Approve matching device", form => Find<TextBox>(form, "Matching confirmation code")!.Text = "wrong");
        Answer("OK");
        Collection(window =>
        {
            Click(window, "Copy a one-use pairing invitation");
            var code = WindowsUpdates.Text(WindowsUpdates.Decode(new WebClient().DownloadString(Clipboard.GetText() + "?label=Phone")), "code");
            // Only one Review click is made: after the wrong code the request is still pending, so
            // the approve dialog shown next gets this right code.
            Answer("Approve matching device", form => Find<TextBox>(form, "Matching confirmation code")!.Text = code);
            Click(window, "Review pairing requests");
        });
        Assert.Contains("400 (Bad Request)", Said);
        var device = (Dictionary<string, object>)Assert.Single((object[])Config()["devices"]);
        Assert.Equal("Phone", device["label"]);
    }

    [Fact]
    public void PhotosAccessIsSavedPerDevice()
    {
        Reset();
        // Two devices are seeded before the window starts: Phone with id a, then Tablet with id b,
        // both without access.
        File.WriteAllText(Path.Combine(State, "config.json"), "{\"devices\":[{\"id\":\"a\",\"label\":\"Phone\",\"kind\":\"device\",\"personal_access\":[]},{\"id\":\"b\",\"label\":\"Tablet\",\"kind\":\"device\",\"personal_access\":[]}]}");
        bool[] shown = [];
        Answer("Save access", form => All<CheckBox>(form).First().Checked = true);
        Answer("OK");
        // Two answers with no button text close the next two dialogs; the second one first records
        // the checkbox states it shows.
        Answer(null);
        Answer(null, form => shown = All<CheckBox>(form).Select(box => box.Checked).ToArray());
        Collection(window =>
        {
            Click(window, "Manage Photos device access");
            Click(window, "Manage Photos device access");
        });
        // The reopened dialog shows the saved state: Phone ticked, Tablet not.
        Assert.Equal(new[] { true, false }, shown);
        var devices = ((object[])Config()["devices"]).Cast<Dictionary<string, object>>().ToArray();
        Assert.Equal(new[] { "photos" }, List(devices[0], "personal_access"));
        Assert.Empty(List(devices[1], "personal_access"));
    }

    [Fact]
    public void ArtworkSettingsAreSavedAndTheTokenKeptOrDeleted()
    {
        Reset();
        var shown = "";
        Answer("Save", form =>
        {
            Find<CheckBox>(form, "MusicBrainz / Cover Art Archive")!.Checked = true;
            Find<TextBox>(form, "Contact email or project URL for MusicBrainz")!.Text = "me@example.org";
            Find<TextBox>(form, "TMDB API Read Access Token")!.Text = "token";
        });
        // The second dialog records what it shows, then saves with its token box left blank.
        Answer("Save", form => shown = Find<CheckBox>(form, "MusicBrainz / Cover Art Archive")!.Checked + " " + Find<TextBox>(form, "Contact email or project URL for MusicBrainz")!.Text);
        Collection(window =>
        {
            Click(window, "Online artwork settings");
            Click(window, "Online artwork settings");
            // A blank token box on save keeps the token saved before.
            Assert.Equal("token", ((Dictionary<string, object>)Config()["artwork"])["tmdb_token"]);
            Answer("Save", form => Find<CheckBox>(form, "Delete saved TMDB token")!.Checked = true);
            Click(window, "Online artwork settings");
        });
        Assert.Equal("True me@example.org", shown);
        var artwork = (Dictionary<string, object>)Config()["artwork"];
        Assert.Equal(true, artwork["music"]);
        // After the third save with the delete box ticked, the token is gone while the music
        // setting is kept.
        Assert.False(artwork.ContainsKey("tmdb_token"));
    }
}
