using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MitaVia;
using Xunit;

public class LauncherResourceTests
{
    [Fact]
    public void ProgramEmbedsTheWindowAndSettingsThatTheLauncherReads()
    {
        var launcher = typeof(SecureUpdater).Assembly;
        Assert.Equal(new[] { "GL.Launcher.xaml", "GL.launcher.settings.xml", "GL.lobby-fallback.jpg",
                             "GL.login-lobby-gve.mp4", "GL.logozentabex.png" },
            launcher.GetManifestResourceNames().OrderBy(name => name, StringComparer.Ordinal));

        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var named = XElement.Load(launcher.GetManifestResourceStream("GL.Launcher.xaml"))
            .DescendantsAndSelf().Where(e => e.Attribute(x + "Name") != null)
            .ToDictionary(e => (string)e.Attribute(x + "Name"));
        var types = new Dictionary<string, string> {
            { "StatusText", "TextBlock" }, { "VersionText", "TextBlock" }, { "ClientLabel", "TextBlock" },
            { "ServerStatusText", "TextBlock" }, { "ClientDot", "Ellipse" }, { "ServerStatusDot", "Ellipse" },
            { "DownloadProgress", "ProgressBar" }, { "PlayButton", "Button" }, { "UpdateButton", "Button" },
            { "SiteButton", "Button" }, { "DiscordButton", "Button" }, { "MinButton", "Button" },
            { "CloseButton", "Button" }, { "DragBar", "Border" }, { "BattleArt", "Image" },
            { "LogoImage", "Image" }, { "LobbyVideo", "MediaElement" } };
        foreach (var pair in types)
            Assert.Equal(pair.Value, named[pair.Key].Name.LocalName);
        Assert.Equal("Manual", (string)named["LobbyVideo"].Attribute("LoadedBehavior"));

        var settings = XElement.Load(launcher.GetManifestResourceStream("GL.launcher.settings.xml"));
        Uri manifest, files, ignored;
        Assert.Equal("launcherSettings", settings.Name.LocalName);
        Assert.True(SecureUpdater.HttpsUri((string)settings.Element("manifestUrl"), out manifest));
        Assert.True(SecureUpdater.HttpsUri((string)settings.Element("filesBaseUrl"), out files));
        Assert.Equal(manifest.Host + ":" + manifest.Port, files.Host + ":" + files.Port);
        Assert.Equal("https://patches.example/files/system/gl-server-status.xml", (string)settings.Element("statusUrl"));
        Assert.True(SecureUpdater.HttpsUri((string)settings.Element("siteUrl"), out ignored));
        Assert.True(SecureUpdater.HttpsUri((string)settings.Element("discordUrl"), out ignored));
    }
}
