// Replacement for the JumpList library (not served by any registry), written from its callers in the CustomTitle plug-in: reads the
// DestList stream of an automatic-destinations jump list (an OLE compound file) over OpenMcdf.
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new AutomaticDestination(path, DestList.Read(memory.ToArray()));
        }
    }

    internal static class DestList
    {
        private const int HeaderSize = 32;
        private const int FileTimeOffset = 0x64;

        public static List<DestListEntry> Read(byte[] data)
        {
            var version = BitConverter.ToInt32(data, 0);
            var count = BitConverter.ToInt32(data, 4);
            var fixedSize = version == 1 ? 114 : 130;
            var pathLengthOffset = version == 1 ? 0x70 : 0x80;
            var trailer = version == 1 ? 0 : 4;
            var entries = new List<DestListEntry>(count);
            var position = HeaderSize;
            for (var i = 0; i < count; i++)
            {
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, position + FileTimeOffset));
                var pathLength = BitConverter.ToUInt16(data, position + pathLengthOffset);
                var path = Encoding.Unicode.GetString(data, position + fixedSize, pathLength * 2);
                entries.Add(new DestListEntry(path, lastModified));
                position += fixedSize + pathLength * 2 + trailer;
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(string sourceFile, List<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = new(Path.GetFileNameWithoutExtension(sourceFile));
        public List<DestListEntry> DestListEntries { get; } = destListEntries;
    }

    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }
}
