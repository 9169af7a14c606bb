/*
 * Starts the app without a dev server and checks two things of a real start: that the process
 * stays up and its SOCKS5 proxy answers on port 1080, and that a copy laid out like an installed
 * AppImage shows the version of its manifest.
 */
namespace RenreRix.Tests;

[Collection(Port1080.Name)]
public class AppStartTests
{
    [Fact]
    public async Task StartedAppStaysUpAndItsProxyAnswersASocks5Greeting()
    {
        using var app = new AppProcess();
        using var client = await TestNet.WaitFor(() =>
        {
            // Checked on every try so a crashed app fails at once with its output, rather than
            // only when the wait runs out.
            Assert.False(app.Process.HasExited, app.Output);
            return TestNet.TryConnect(1080);
        }, 120);
        var stream = client.GetStream();
        // A SOCKS5 greeting: version 5, one method offered, method 0 (no authentication); the
        // reply 5, 0 accepts that method.
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await TestNet.ReadAsync(stream, 2));
        Assert.False(app.Process.HasExited);
    }

    [Fact]
    public async Task AnInstalledCopyShowsTheVersionOfItsManifest()
    {
        // Laid out as Velopack's Linux locator finds an AppImage: the apphost in usr/bin beside sq.version and UpdateNix.
        var install = Directory.CreateTempSubdirectory("RenreRix");
        try
        {
            var build = Path.Combine(AppProcess.Root, "001_JalneTecRenreRix", "bin", "Debug", "net10.0-desktop");
            var bin = Path.Combine(install.FullName, "usr", "bin");
            foreach (var file in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(bin, Path.GetRelativePath(build, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            // The manifest's version, 2.5.0, is the text the window must show below.
            File.WriteAllText(Path.Combine(bin, "sq.version"), """
                <?xml version="1.0" encoding="utf-8"?>
                <package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
                  <metadata><id>RenreRix</id><version>2.5.0</version><channel>win</channel><mainExe>RenreRix</mainExe><os>linux</os></metadata>
                </package>
                """);
            File.WriteAllText(Path.Combine(bin, "UpdateNix"), "");
            File.SetUnixFileMode(Path.Combine(bin, "UpdateNix"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var appImage = Path.Combine(install.FullName, "RenreRix.AppImage");
            File.WriteAllText(appImage, "");

            // The apphost is started directly with APPIMAGE naming the empty file; the comma
            // culture of the default session is not passed here.
            using var session = new DevServerSession(Path.Combine(bin, "RenreRix"), ("APPIMAGE", appImage));
            var tree = await session.TreeAsync();
            Assert.Contains(tree.Descendants("TextBlock"), t => (string?)t.Attribute("text") == "Version 2.5.0");
        }
        finally
        {
            // Runs after the session's using scope has ended, so the app has been killed before
            // its files are deleted.
            install.Delete(recursive: true);
        }
    }
}
