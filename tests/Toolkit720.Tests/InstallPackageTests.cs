using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Toolkit720.Tests;

/// <summary>InstallPackage.PrepareAsync on firmware archives that the tests write themselves.</summary>
public sealed class InstallPackageTests : IDisposable
{
    private const string InstallName = "vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "t720-install-" + Guid.NewGuid().ToString("N"));
    private string Root => Path.Combine(folder, "prepared");

    public InstallPackageTests() => Directory.CreateDirectory(Root);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task PreparesAFirstInstallNamedByItsRamdiskAndAnUpdateByItsFileName()
    {
        string install = Archive("firmware.tar.gz", Image("devicetree.dtb"), Image("vmlinux.bin"), ("uramdisk.image.gz", Ramdisk(
            ("etc/fit_info", """{"build_name":"vnishnet","fw_version":"1.2.6","model":"s19kpro","platform":"aml","install_type":"nand"}"""))));
        PreparedInstall prepared = await InstallPackage.PrepareAsync(install, Root, default);
        Assert.Equal((InstallName, "vnishnet", "1.2.6", "1.2.6", true), (prepared.FileName, prepared.Build, prepared.Version, prepared.ReportedVersion, prepared.FirstInstall));
        Assert.Equal(Sha256(install), prepared.Sha256);
        Assert.Equal([Path.Combine(prepared.Folder, InstallName)], Directory.GetFiles(prepared.Folder));
        InstallPackage.Cleanup(prepared);

        string update = Archive("drasato-s19kpro-aml-nand-v1.4.0-update.tar.gz", ("./fw.tar.gz", new byte[64]), ("md5sum", new byte[32]));
        prepared = await InstallPackage.PrepareAsync(update, Root, default);
        Assert.Equal(("drasato", "1.4.0", false), (prepared.Build, prepared.Version, prepared.FirstInstall));
        InstallPackage.Cleanup(prepared);
        Assert.Empty(Directory.GetFileSystemEntries(Root));
    }

    [Fact]
    public async Task AsksForTheNameOfAFirstInstallThatDoesNotTellItAndChecksTheTypedOne()
    {
        string install = Archive("firmware.tar.gz", Image("devicetree.dtb"), Image("vmlinux.bin"), Image("uramdisk.image.gz"));
        var asked = await Assert.ThrowsAsync<FirmwareArchiveNameRequiredException>(() => InstallPackage.PrepareAsync(install, Root, default));
        Assert.True(asked.FirstInstall);
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallPackage.PrepareAsync(install, Root, default, "vnishnet-s19kpro-aml-nand-v1.2.6-update.tar.gz"));
        Assert.Empty(Directory.GetFileSystemEntries(Root));
        PreparedInstall prepared = await InstallPackage.PrepareAsync(install, Root, default, " " + InstallName + " ");
        Assert.Equal((InstallName, null, true), (prepared.FileName, prepared.ReportedVersion, prepared.FirstInstall));
    }

    [Fact]
    public async Task RefusesACorruptOrIncompleteArchiveAndLeavesNothingBehind()
    {
        string good = Archive("good.tar.gz", Image("devicetree.dtb"), Image("vmlinux.bin"), Image("uramdisk.image.gz"));
        byte[] bytes = File.ReadAllBytes(good);
        for (int i = 12; i < bytes.Length - 8; i++) bytes[i] ^= 0x5A;
        string corrupt = Path.Combine(folder, InstallName);
        File.WriteAllBytes(corrupt, bytes);
        // Mono's inflater reports bad data as IOException, .NET Framework's as InvalidDataException.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => InstallPackage.PrepareAsync(corrupt, Root, default));
        Assert.True(error is IOException or InvalidDataException, error.ToString());
        string partial = Archive(InstallName, Image("devicetree.dtb"), Image("vmlinux.bin"));
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => InstallPackage.PrepareAsync(partial, Root, default));
        Assert.Equal(ToolkitLanguage.T("В архиве нет всех компонентов первой установки."), missing.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Root));
    }

    internal static (string, byte[]) Image(string name) => (name, Encoding.ASCII.GetBytes("image:" + name));

    internal string Archive(string name, params (string Name, byte[] Data)[] members)
    {
        string path = Path.Combine(folder, name);
        using (var tar = new TarOutputStream(new GZipOutputStream(File.Create(path)), Encoding.UTF8))
            foreach (var (member, data) in members)
            {
                TarEntry entry = TarEntry.CreateTarEntry(member);
                entry.Size = data.Length;
                tar.PutNextEntry(entry);
                tar.Write(data, 0, data.Length);
                tar.CloseEntry();
            }
        return path;
    }

    /// <summary>A legacy image: a 64-byte header with the payload size, then a gzip'd newc cpio.</summary>
    private static byte[] Ramdisk(params (string Name, string Text)[] files)
    {
        var cpio = new MemoryStream();
        foreach (var (name, text) in files.Append(("TRAILER!!!", "")))
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // ino mode uid gid nlink mtime filesize devmajor devminor rdevmajor rdevminor namesize check
            int[] fields = [1, 0x81A4, 0, 0, 1, 0x65000000, data.Length, 0, 0, 0, 0, name.Length + 1, 0];
            Padded(cpio, Encoding.ASCII.GetBytes("070701" + string.Concat(fields.Select(f => f.ToString("X8"))) + name + "\0"));
            Padded(cpio, data);
        }
        var payload = new MemoryStream();
        using (var gzip = new GZipOutputStream(payload)) gzip.Write(cpio.ToArray(), 0, (int)cpio.Length);
        byte[] compressed = payload.ToArray(), image = new byte[64 + compressed.Length];
        BinaryPrimitives.WriteUInt32BigEndian(image, 0x27051956);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(12), (uint)compressed.Length);
        compressed.CopyTo(image, 64);
        return image;
    }

    private static void Padded(Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
        stream.Write(new byte[3], 0, (4 - data.Length % 4) % 4);
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }
}
