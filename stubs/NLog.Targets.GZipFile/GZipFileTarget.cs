// Stand-in for the GZipFile NLog target (assembly NLog.Targets.GZipFile), which is not served here. Written
// from this repo's caller only: the release NLog settings (003 LoggingExtensions.NLogRelease), which name the
// type alias GZipFile with fileName, layout, keepFileOpen, archiveOldFileOnStartup, archiveAboveSize,
// maxArchiveFiles and maxArchiveDays. Each batch of lines is appended as one complete gzip member, so the
// file is always a valid gzip file (gzip readers join the members).
using System.IO.Compression;
using System.Text;
using NLog.Common;
using NLog.Layouts;

namespace NLog.Targets.GZipFile;

[Target("GZipFile")]
public sealed class GZipFileTarget : TargetWithLayout
{
    public Layout FileName { get; set; }

    public bool KeepFileOpen { get; set; }

    /// <summary>A file found on the first write of this process is moved to an archive first.</summary>
    public bool ArchiveOldFileOnStartup { get; set; }

    /// <summary>Bytes above which the file is moved to an archive (0: never).</summary>
    public long ArchiveAboveSize { get; set; }

    /// <summary>Archives kept per file, newest first (0: all).</summary>
    public int MaxArchiveFiles { get; set; }

    /// <summary>Archives older than this many days are deleted (0: none).</summary>
    public int MaxArchiveDays { get; set; }

    private readonly HashSet<string> _started = new();
    private string _openPath;
    private FileStream _openStream;

    protected override void Write(LogEventInfo logEvent)
    {
        WriteMember(Path.GetFullPath(RenderLogEvent(FileName, logEvent)), RenderLogEvent(Layout, logEvent) + Environment.NewLine);
    }

    protected override void Write(IList<AsyncLogEventInfo> logEvents)
    {
        foreach (var group in logEvents.GroupBy(elem => RenderLogEvent(FileName, elem.LogEvent)))
        {
            Exception error = null;
            try
            {
                var text = new StringBuilder();
                foreach (var elem in group)
                {
                    text.Append(RenderLogEvent(Layout, elem.LogEvent)).Append(Environment.NewLine);
                }
                WriteMember(Path.GetFullPath(group.Key), text.ToString());
            }
            catch (Exception e)
            {
                error = e;
            }
            foreach (var elem in group)
            {
                elem.Continuation(error);
            }
        }
    }

    protected override void CloseTarget()
    {
        CloseFile();
        base.CloseTarget();
    }

    private void WriteMember(string path, string text)
    {
        if (_started.Add(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (ArchiveOldFileOnStartup && File.Exists(path) && new FileInfo(path).Length > 0)
            {
                Archive(path);
            }
            RemoveOldArchives(path);
        }

        var member = Compress(text);
        if (ArchiveAboveSize > 0 && File.Exists(path))
        {
            var length = new FileInfo(path).Length;
            if (length > 0 && length + member.Length > ArchiveAboveSize)
            {
                Archive(path);
                RemoveOldArchives(path);
            }
        }

        // The file may have been removed meanwhile (log reset); a new one is opened then.
        if (_openStream != null && (_openPath != path || !File.Exists(path)))
        {
            CloseFile();
        }
        if (_openStream == null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _openStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _openPath = path;
        }
        _openStream.Write(member, 0, member.Length);
        _openStream.Flush();
        if (!KeepFileOpen)
        {
            CloseFile();
        }
    }

    private static byte[] Compress(string text)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, true))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes, 0, bytes.Length);
        }
        return buffer.ToArray();
    }

    private void CloseFile()
    {
        _openStream?.Dispose();
        _openStream = null;
        _openPath = null;
    }

    /// <summary>"a/2024-01-02-full.log.gz" is archived as "a/2024-01-02-full.1.log.gz", ".2", ...</summary>
    private void Archive(string path)
    {
        if (_openPath == path)
        {
            CloseFile();
        }
        var (stem, extensions) = SplitName(path);
        var next = Archives(path).Select(elem => elem.Number).DefaultIfEmpty(0).Max() + 1;
        File.Move(path, Path.Combine(Path.GetDirectoryName(path), $"{stem}.{next}{extensions}"));
    }

    private void RemoveOldArchives(string path)
    {
        var archives = Archives(path).OrderByDescending(elem => elem.Number).ToList();
        for (int i = 0; i < archives.Count; i++)
        {
            var tooMany = MaxArchiveFiles > 0 && i >= MaxArchiveFiles;
            var tooOld = MaxArchiveDays > 0 && File.GetLastWriteTimeUtc(archives[i].Path) < DateTime.UtcNow.AddDays(-MaxArchiveDays);
            if (tooMany || tooOld)
            {
                File.Delete(archives[i].Path);
            }
        }
    }

    private static IEnumerable<(string Path, int Number)> Archives(string path)
    {
        var (stem, extensions) = SplitName(path);
        var directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory))
        {
            yield break;
        }
        foreach (var file in Directory.GetFiles(directory, $"{stem}.*{extensions}"))
        {
            var middle = Path.GetFileName(file)[(stem.Length + 1)..^extensions.Length];
            if (int.TryParse(middle, out var number))
            {
                yield return (file, number);
            }
        }
    }

    private static (string Stem, string Extensions) SplitName(string path)
    {
        var name = Path.GetFileName(path);
        var dot = name.IndexOf('.');
        return dot < 0 ? (name, string.Empty) : (name[..dot], name[dot..]);
    }
}
