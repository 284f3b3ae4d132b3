using System.Diagnostics;
using System.Net;
using static NorviDex.Tests.Driver;

namespace NorviDex.Tests;

/// <summary>The collection jobs, through the window and the hearth stand-in it starts.</summary>
public class CollectionTests
{
    private const string Open = "Open a private collection on this PC";

    private static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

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
        using var other = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "hearth.exe") + "\" --listen 127.0.0.1:19473 --local-only") { UseShellExecute = false });
        try
        {
            Run(window =>
            {
                Until(Answering);
                Answer("OK");
                Click(window, Open);
                Assert.Null(Find<Label>(window, "Private collection · This PC only."));
            });
        }
        finally { other.Kill(); }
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
        Assert.False(Answering());
    }

    [Fact]
    public void PasswordIsCopied()
    {
        Reset();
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
            foreach (var (kind, folder) in new[] { "music folder", "movies folder", "photos folder (read-only)" }.Zip(folders, (kind, folder) => (kind, folder)))
            {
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
            Answer("Change location…");
            Answer("OK", Pick(second));
            Click(window, "Manage selected folders");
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
            Assert.Contains("code", new WebClient().DownloadString(url + "?label=Phone"));
            Assert.Throws<WebException>(() => new WebClient().DownloadString(url + "?label=Phone"));
        });
    }
}
