using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MitaVia;
using Xunit;

public class SecureUpdaterTests
{
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string OtherHash = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
    // Nothing is written: ParseManifest only resolves paths under the client folder.
    readonly string clientDir = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));

    static byte[] Bytes(string xml)
    {
        return Encoding.UTF8.GetBytes(xml.Replace("{H}", Hash).Replace("{O}", OtherHash));
    }

    [Fact]
    public void ParseManifestReadsEachFileUnderTheClientFolder()
    {
        var files = new SecureUpdater(clientDir).ParseManifest(Bytes(
            "<zentaBexUpdates version='7'>" +
            "<file path='system/l2.ini' size='3' sha256='{H}' source='objects/sha256/{H}'/>" +
            "<file path='textures\\a.utx' size='0' sha256='{O}'/>" +
            "</zentaBexUpdates>"));

        Assert.Equal(2, files.Count);
        Assert.Equal(Hash.ToUpperInvariant(), files[0].Hash);
        Assert.Equal(3, files[0].Size);
        Assert.Equal("objects/sha256/" + Hash, files[0].Source);
        Assert.Equal(Path.Combine(clientDir, "system", "l2.ini"), files[0].Destination);
        Assert.Equal("textures\\a.utx", files[1].Source);
        Assert.Equal(Path.Combine(clientDir, "textures", "a.utx"), files[1].Destination);
    }

    [Theory]
    [InlineData("<updates version='7'><file path='system/a.ini' size='3' sha256='{H}'/></updates>")]
    [InlineData("<zentaBexUpdates><file path='system/a.ini' size='3' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='system/a.ini' size='-1' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='system/a.ini' size='3' sha256='{H}0'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='logs/a.ini' size='3' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='system/../a.ini' size='3' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='/system/a.ini' size='3' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='a.ini' size='3' sha256='{H}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='system/a.ini' size='3' sha256='{H}' source='objects/sha256/{O}'/></zentaBexUpdates>")]
    [InlineData("<zentaBexUpdates version='7'><file path='system/a.ini' size='3' sha256='{H}'/>" +
                "<file path='System\\A.INI' size='3' sha256='{O}'/></zentaBexUpdates>")]
    public void ParseManifestRefusesBrokenManifests(string xml)
    {
        Assert.Throws<InvalidDataException>(() => new SecureUpdater(clientDir).ParseManifest(Bytes(xml)));
    }

    [Fact]
    public void VerifyManifestRefusesWhatThePublisherDidNotSign()
    {
        byte[] manifest = Bytes("<zentaBexUpdates version='7'/>");
        var wrong = new byte[256];
        new Random(7).NextBytes(wrong);
        byte[] wrongSignature = Encoding.ASCII.GetBytes(Convert.ToBase64String(wrong) + "\n");

        Assert.False(SecureUpdater.VerifyManifest(new byte[0], wrongSignature));
        Assert.False(SecureUpdater.VerifyManifest(new byte[8 * 1024 * 1024 + 1], wrongSignature));
        Assert.False(SecureUpdater.VerifyManifest(manifest, Encoding.ASCII.GetBytes("not base64!")));
        Assert.False(SecureUpdater.VerifyManifest(manifest, wrongSignature));
    }

    [Theory]
    [InlineData("https://patches.example/files/", true)]
    [InlineData("http://patches.example/files/", false)]
    [InlineData("https://user:secret@patches.example/files/", false)]
    [InlineData("https://patches.example/files/#top", false)]
    [InlineData("files/system/l2.ini", false)]
    public void HttpsUriTakesOnlyPlainHttpsAddresses(string raw, bool accepted)
    {
        Uri uri;
        Assert.Equal(accepted, SecureUpdater.HttpsUri(raw, out uri));
        Assert.Equal(accepted, uri != null);
    }

    [Theory]
    [InlineData("http://patches.example/gl-manifest.xml", "https://patches.example/files/")]
    [InlineData("https://patches.example/gl-manifest.xml", "http://patches.example/files/")]
    [InlineData("https://patches.example/gl-manifest.xml", "https://mirror.example/files/")]
    [InlineData("https://patches.example/gl-manifest.xml", "https://patches.example:8443/files/")]
    public async Task CheckReadinessRefusesUntrustedAddressesBeforeAnyRequest(string manifest, string files)
    {
        int messages = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SecureUpdater(clientDir).CheckReadinessAsync(new Uri(manifest), new Uri(files), _ => messages++));
        Assert.Equal(0, messages);
    }
}
