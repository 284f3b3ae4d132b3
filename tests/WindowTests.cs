using System.Diagnostics;
using static NorviDex.Tests.Driver;

namespace NorviDex.Tests;

public class WindowTests
{
    private static string UiState => File.ReadAllText(Path.Combine(State, "ui-state.json"));

    [Fact]
    public void WindowOpensWithItsVersionInTheFooter()
    {
        Reset();
        Run(window =>
        {
            Assert.True(window.Visible);
            Assert.NotNull(Find<Label>(window, "NorviDex 0.8.0"));
        });
    }

    [Fact]
    public void UpdateSelfTestExitsZero()
    {
        using var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "NorviDex.exe") + "\" --self-test-updates") { UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void FirstStartWelcomesAndReturningUsersSeeTheUpdateNotes()
    {
        Reset(welcomed: false);
        Answer("Continue locally");
        Run(_ => { });
        Assert.Contains("Welcome to NorviDex", Said);
        Assert.Contains("\"lastWelcomeVersion\":\"0.8.0\"", UiState);

        Reset(welcomed: false);
        File.WriteAllText(Path.Combine(State, "config.json"), "{}");
        Answer("Continue locally");
        Run(_ => { });
        Assert.Contains("What is new in NorviDex 0.8.0", Said);
        Assert.DoesNotContain("Welcome to NorviDex", Said);

        // A replay of older notes never lowers the stored version.
        Reset();
        File.WriteAllText(Path.Combine(State, "ui-state.json"), "{\"lastWelcomeVersion\":\"9.0.0\"}");
        Run(window =>
        {
            Assert.Empty(Seen);
            Answer("Continue locally");
            Click(window, "What is new in NorviDex");
        });
        Assert.Contains("What is new in NorviDex 0.8.0", Said);
        Assert.Contains("\"lastWelcomeVersion\":\"9.0.0\"", UiState);
    }

    [Fact]
    public void BrowserConnectionNeedsAPlainHttpsAddress()
    {
        Reset();
        Run(window =>
        {
            foreach (var address in new[] { "http://home.example/", "https://someone:secret@home.example/" })
            {
                Find<TextBox>(window, "Home HTTPS URL or one-use invitation")!.Text = address;
                Answer("OK");
                Click(window, "Connect to home in your browser");
            }
        });
        Assert.Equal(new[] { "Use a valid HTTPS home address or pairing invitation.", "Use a valid HTTPS home address or pairing invitation." }, Seen);
    }
}
