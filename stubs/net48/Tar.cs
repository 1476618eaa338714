// Stand-in for System.Formats.Tar, which has no net48 package: the members the program calls,
// handing the reading to SharpZipLib's TarInputStream.
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

public enum TarEntryType
{
    V7RegularFile = '\0',
    RegularFile = '0',
    HardLink = '1',
    SymbolicLink = '2',
    CharacterDevice = '3',
    BlockDevice = '4',
    Directory = '5',
    Fifo = '6',
}

public sealed class TarEntry
{
    internal TarEntry(string name, long length, TarEntryType entryType, Stream? dataStream)
    {
        Name = name;
        Length = length;
        EntryType = entryType;
        DataStream = dataStream;
    }

    public string Name { get; }
    public long Length { get; }
    public TarEntryType EntryType { get; }

    /// <summary>The member's bytes, readable until the next entry is asked for.</summary>
    public Stream? DataStream { get; }
}

public sealed class TarReader : IDisposable, IAsyncDisposable
{
    private readonly TarInputStream tar;

    public TarReader(Stream archiveStream, bool leaveOpen = false)
    {
        tar = new TarInputStream(archiveStream, System.Text.Encoding.UTF8) { IsStreamOwner = !leaveOpen };
    }

    public TarEntry? GetNextEntry(bool copyData = false)
    {
        ICSharpCode.SharpZipLib.Tar.TarEntry? entry = tar.GetNextEntry();
        if (entry is null) return null;
        var type = (TarEntryType)entry.TarHeader.TypeFlag;
        Stream? data = type is TarEntryType.RegularFile or TarEntryType.V7RegularFile ? new EntryStream(tar, entry.Size) : null;
        return new TarEntry(entry.Name, entry.Size, type, data);
    }

    public ValueTask<TarEntry?> GetNextEntryAsync(bool copyData = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask<TarEntry?>(GetNextEntry(copyData));
    }

    public void Dispose() => tar.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }

    /// <summary>Reads the current member of the tar stream and no further.</summary>
    private sealed class EntryStream(TarInputStream tar, long length) : Stream
    {
        private long position;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = tar.Read(buffer, offset, (int)Math.Min(count, length - position));
            position += read;
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
