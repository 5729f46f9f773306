/*
 * Loads the installer assembly by name and checks its embedded resources: the payload zip must
 * have VECTOR.exe as a root entry, and the compiled WPF resources must contain the icon image and
 * an app.baml holding three resource keys, found by searching its raw bytes.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace GovJarvisInstaller.Tests;

public class InstallerResourceTests
{
    private static readonly Assembly Installer = Assembly.Load("GovJarvisInstaller");

    [Fact]
    public void PayloadIsZipWithMainExeAtRoot()
    {
        using var payloadStream = Installer.GetManifestResourceStream("payload.zip");
        Assert.NotNull(payloadStream);

        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read, leaveOpen: false);
        // FullName must match exactly, so the same file inside a folder would fail.
        Assert.Contains(archive.Entries, entry => entry.FullName == "VECTOR.exe");
    }

    [Fact]
    public void WindowsFindIconAndResourceKeys()
    {
        using var stream = Installer.GetManifestResourceStream("GovJarvisInstaller.g.resources");
        Assert.NotNull(stream);

        using var reader = new ResourceReader(stream);
        var entries = reader.Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => entry.Value);
        Assert.Contains("assets/icon.png", entries.Keys);

        using var appBaml = new MemoryStream();
        ((Stream)entries["app.baml"]!).CopyTo(appBaml);
        var baml = appBaml.ToArray();
        // The length prefix is the key's character count cast to one byte; these names are ASCII,
        // so that count equals the UTF-8 byte count.
        foreach (var key in new[] { "AccentOrangeBrush", "GtaPrimaryButtonStyle", "GtaDangerButtonStyle" })
        {
            // BAML stores each key as a length-prefixed UTF-8 string
            var keyRecord = new[] { (byte)key.Length }.Concat(Encoding.UTF8.GetBytes(key)).ToArray();
            Assert.True(baml.AsSpan().IndexOf(keyRecord) >= 0, key);
        }
    }
}
