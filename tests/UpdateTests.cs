using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using static NorviDex.Tests.Driver;

namespace NorviDex.Tests;

/// <summary>The update jobs, through the window and the update site stand-in, which the test
/// command reaches as https_proxy=http://127.0.0.1:18443.</summary>
public class UpdateTests
{
    /// <summary>
    /// The bytes follow a fixed pattern so the downloaded file can be compared byte for byte; the
    /// cast wraps, e.g. index 40 gives 280, stored as 24.
    /// </summary>
    private static readonly byte[] Setup = Enumerable.Range(0, 4096).Select(index => (byte)(index * 7)).ToArray();
    private static string Preferences => File.ReadAllText(Path.Combine(State, "windows-updates.json"));

    private static void WithSite(string version, Action steps)
    {
        var setup = Path.GetTempFileName();
        File.WriteAllBytes(setup, Setup);
        using var site = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "updates.exe") + "\" --port 18443 --version " + version + " --setup \"" + setup + "\"") { UseShellExecute = false });
        try
        {
            for (var tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", 18443).Close(); break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
            steps();
        }
        finally { site.Kill(); site.WaitForExit(); }
    }

    private static bool Shows(Control window, string text) => Find<Label>(window, text) != null;

    [Fact]
    public void NewerVersionIsDownloadedAndVerifiedAndTheSameVersionIsUpToDate()
    {
        Reset(automatic: true);
        WithSite("0.8.1", () => Run(window =>
        {
            Until(() => Shows(window, "Version 0.8.1 is ready. Install when it suits you."));
            Assert.NotNull(Find<Button>(window, "Install and reopen"));
        }));
        // Exactly one file must be downloaded, and it must match the setup the site served.
        var update = Assert.Single(Directory.GetFiles(Path.Combine(State, "Updates")));
        Assert.EndsWith(".exe", update);
        Assert.Equal(Setup, File.ReadAllBytes(update));

        // Without automatic checks, the site offers the current version and the check is started
        // by hand.
        Reset();
        WithSite("0.8.0", () => Run(window =>
        {
            Click(window, "Check for updates");
            Until(() => Shows(window, "NorviDex 0.8.0 is up to date."));
        }));
    }

    [Fact]
    public void FeedSignedWithAnotherKeyIsRefused()
    {
        Reset(automatic: true);
        var release = Path.Combine(Output, "release.json");
        var original = File.ReadAllText(release);
        using var other = new RSACryptoServiceProvider(1024);
        // The key in release.json no longer matches the key the site signs with; the file is
        // restored in the finally block.
        File.WriteAllText(release, WindowsUpdates.Json.Serialize(new Dictionary<string, object> { ["version"] = "0.8.0", ["feed"] = WindowsUpdates.Feed, ["updatePublicKeyXml"] = other.ToXmlString(false) }));
        try
        {
            WithSite("0.8.1", () => Run(window => Until(() => Shows(window, "Could not check for updates. Try again when you are online."))));
        }
        finally { File.WriteAllText(release, original); }
        // A refused feed must leave no installer anywhere under the state folder.
        Assert.Empty(Directory.GetFiles(State, "*.exe", SearchOption.AllDirectories));
    }

    [Fact]
    public void AutomaticDownloadPreferenceIsKept()
    {
        Reset(automatic: true);
        Run(window => Find<CheckBox>(window, "Download updates automatically")!.Checked = false);
        Assert.Contains("\"automatic\":false", Preferences);
        // A second window reads back the preference that the first one saved.
        Run(window => Assert.False(Find<CheckBox>(window, "Download updates automatically")!.Checked));
    }

    [Fact]
    public void InstallStopsTheServerAndTheNextStartResumesHosting()
    {
        Reset(automatic: true);
        // The first OK confirms the install question, which is checked later in Said.
        Answer("OK");
        // Mono cannot shell-execute the installer; its message is dismissed.
        Answer("OK");
        WithSite("0.8.1", () => Run(window =>
        {
            Click(window, "Open a private collection on this PC");
            Until(() => Find<Button>(window, "Install and reopen") != null);
            Click(window, "Install and reopen");
        }));
        Assert.Contains("Install the update and reopen NorviDex?", Said);
        Assert.False(Answering());
        // The next start reads this flag, resumes hosting and clears the flag, as the second Run
        // checks.
        Assert.Contains("\"resumeHosting\":true", Preferences);

        Run(window =>
        {
            Assert.True(Shows(window, "Private collection · This PC only."));
            Assert.True(Answering());
        });
        Assert.Contains("\"resumeHosting\":false", Preferences);
    }
}
