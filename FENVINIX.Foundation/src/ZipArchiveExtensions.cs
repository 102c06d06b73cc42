namespace FENVINIX.Foundation;

using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.IO;
using System.IO.Compression;

public static class ZipArchiveExtensions
{
  /// <summary>
  /// FileMode.Create truncates an existing file. Any failure is logged and the incomplete archive
  /// deleted, so the caller finds no file.
  /// </summary>
  public static void Create(string fileName, IEnumerable<DirectoryInfo> directories, IEnumerable<FileInfo> files, ILogger logger)
  {
    try
    {
      using FileStream fileStream = File.Open(fileName, FileMode.Create);
      using ZipArchive archive = new (fileStream, ZipArchiveMode.Create);
      // A null archive directory puts the given folders and files at the archive root.
      archive.Add(null, directories, files, logger);
    }
    catch (Exception exception)
    {
      logger.Error()?.Invoke($"fileName = {fileName} exception = {exception.Message}");
      FileSystemExtensions.DeleteFile(fileName, logger);
    }
  }

  /// <summary>
  /// <para>Summary: Add a directory, with it'ssub directories and files, to a ZipArchive</para>
  /// <para>archiveDirectory: Can be null or a sub directory that must exist within the archive</para>
  /// <para>\                 Can begin with \ or end with \, unnecessary \'s will be removed as required</para>
  /// </summary>
  public static void Add(this ZipArchive archive, string? archiveDirectory, IEnumerable<DirectoryInfo> directories, IEnumerable<FileInfo> files, ILogger logger)
  {
    // The directory is normalised once here and passed on already ending in a backslash, so the
    // callees' own normalising leaves it unchanged.
    archiveDirectory = CreateArchiveDirectory(archive, archiveDirectory, logger);
    AddDirectories(archive, archiveDirectory, directories, logger);
    AddFiles(archive, archiveDirectory, files, logger);
  }

  public static void AddDirectories(this ZipArchive archive, string? archiveDirectory, IEnumerable<DirectoryInfo> directories, ILogger logger)
  {
    archiveDirectory = CreateArchiveDirectory(archive, archiveDirectory, logger);
    // Folders that no longer exist are skipped silently. Each existing folder becomes an entry
    // named after the folder under archiveDirectory.
    foreach (DirectoryInfo directory in directories)
    {
      if (directory.Exists)
      {
        string? subDirectory = CreateArchiveDirectory(archive, archiveDirectory, directory.Name, logger);
        AddDirectory(archive, subDirectory, directory, logger);
      }
    }
  }

  /// <summary>
  /// Recursion runs through Add, so the whole tree below directory is written, with each level one
  /// path segment deeper.
  /// </summary>
  public static void AddDirectory(this ZipArchive archive, string? archiveDirectory, DirectoryInfo directory, ILogger logger)
  {
    archiveDirectory = CreateArchiveDirectory(archive, archiveDirectory, logger);
    Add(archive, archiveDirectory, directory.GetDirectories(), directory.GetFiles(), logger);
  }

  public static void AddFiles(this ZipArchive archive, string? archiveDirectory, IEnumerable<FileInfo> files, ILogger logger)
  {
    archiveDirectory = CreateArchiveDirectory(archive, archiveDirectory, logger);
    foreach (FileInfo file in files)
    {
      // Missing files are skipped without logging.
      if (file.Exists)
      {
        AddFile(archive, archiveDirectory, file, logger);
      }
    }
  }

  /// <summary>
  /// <para>Summary: Write file to zip stream</para>
  /// <para>archiveDirectory: The path to the file within the archive, required for keeping the directory structure</para>
  /// </summary>
  public static void AddFile(this ZipArchive archive, string? archiveDirectory, FileInfo file, ILogger logger)
  {
    // A null entry means the name could not be built or created. That error is already logged, so
    // the file is just skipped.
    ZipArchiveEntry? zipArchiveEntry = CreateArchiveFile(archive, archiveDirectory, file.Name, logger);
    if (zipArchiveEntry == null)
    {
      return;
    }
    try
    {
      using FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      using Stream targetStream = zipArchiveEntry.Open();
      fileStream.CopyTo(targetStream);
    }
    catch (Exception exception)
    {
      logger.Error()?.Invoke($"exception = {exception.Message}");
    }
  }

  /// <summary>
  /// Null or empty means the archive root and creates no entry. Otherwise it strips one leading
  /// backslash and ensures a trailing one, so "\logs" becomes "logs\" and gets a directory entry.
  /// </summary>
  public static string? CreateArchiveDirectory(this ZipArchive archive, string? directory, ILogger logger)
  {
    try
    {
      if (string.IsNullOrEmpty(directory))
      {
        return null;
      }
      if (directory.StartsWith("\\"))
      {
        directory = directory.Remove(0, 1);
      }
      if (!directory.EndsWith("\\"))
      {
        directory += "\\";
      }
      // Every call adds a directory entry, even for a name already added, so repeated normalising
      // of the same directory can leave duplicate entries.
      archive.CreateEntry(directory);
      return directory;
    }
    catch (Exception exception)
    {
      logger.Error()?.Invoke($"exception = {exception.Message}");
      return null;
    }
  }

  /// <summary>
  /// Joins a child name under directory, so ("logs\", "a") gives "logs\a\". With an empty parent,
  /// ("", "a") gives "a\". A null return makes later files go to the archive root.
  /// </summary>
  public static string? CreateArchiveDirectory(this ZipArchive archive, string? directory, string subDirectory, ILogger logger)
  {
    try
    {
      if (string.IsNullOrEmpty(directory))
      {
        directory = subDirectory;
      }
      else
      {
        if (!directory.EndsWith("\\"))
        {
          directory += "\\";
        }
        directory += subDirectory;
      }
      if (directory.StartsWith("\\"))
      {
        directory = directory.Remove(0, 1);
      }
      if (!directory.EndsWith("\\"))
      {
        directory += "\\";
      }
      archive.CreateEntry(directory);
      return directory;
    }
    catch (Exception exception)
    {
      logger.Error()?.Invoke($"exception = {exception.Message}");
      return null;
    }
  }

  /// <summary>
  /// <para>Summary: Write file to zip stream</para>
  /// <para>directory: The path to the directory within the archive where the file will be written to</para>
  /// <para>file: The name of the new record to be created within the archive</para>
  /// </summary>
  public static ZipArchiveEntry? CreateArchiveFile(this ZipArchive archive, string? directory, string file, ILogger logger)
  {
    try
    {
      if (string.IsNullOrEmpty(directory) == false)
      {
        if (directory.EndsWith("\\") == false)
        {
          directory += "\\";
        }
        file = directory + file;
      }
      if (file.StartsWith("\\"))
      {
        file = file.Remove(0, 1);
      }
      return archive.CreateEntry(file);
    }
    catch (Exception exception)
    {
      logger.Error()?.Invoke($"exception = {exception.Message}");
      return null;
    }
  }
}
