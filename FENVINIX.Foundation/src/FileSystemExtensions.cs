/*
 * Wraps common file and directory operations so that each one logs its input at debug level,
 * catches any exception, logs the message as an error and carries on. CreateNewFile and
 * ReplaceFile report success as a bool; the other methods return nothing and give no sign of
 * failure. CopyDirectory walks the tree recursively through CopyFile, so an existing destination
 * file is left untouched and the copy merges into what is already there. The cleanup methods fall
 * back to locations under the current working directory when given a blank path.
 */
namespace FENVINIX.Foundation;

using System;
using System.IO;
using Microsoft.Extensions.Logging;

public static class FileSystemExtensions
{
    /// <summary>
    /// Returns false without writing when the file already exists, and also when writing throws.
    /// </summary>
    public static bool CreateNewFile(this string file, string data, ILogger logger = null)
    {
        try
        {
            logger?.Debug()?.Invoke("file = " + file);
            if(File.Exists(file))
                return false;
            File.WriteAllText(file, data);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("file = " + file + " exception = " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Write the data to the file
    /// </summary>
    /// <remarks>
    /// - if the file exists then use File.Replace
    /// - if the file does not exist then use File.Move
    /// </remarks>
    public static bool ReplaceFile(this string file, string data, ILogger logger = null)
    {
        try
        {
            logger?.Debug()?.Invoke("file = " + file);

            // The temp file sits beside the target with its extension swapped, so "a.json" uses
            // "a.tmp" and "a.tmp" uses "a.tmp.tmp"; any existing file of that name is deleted first.
            string temp = Path.ChangeExtension(file, Path.GetExtension(file) == ".tmp" ? ".tmp.tmp" : ".tmp");
            // File.Delete does not throw when the temp file is absent, so this is harmless on the
            // first write.
            File.Delete(temp);
            File.WriteAllText(temp, data);

            // File.Replace needs the destination to exist, hence the Move branch for a new file;
            // Replace passes no backup file name.
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
            
            // After Replace or Move the temp name is normally gone already, and File.Delete on a
            // missing file does not throw.
            File.Delete(temp);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("file = " + file + " exception = " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Does nothing when the source is missing or the destination already exists, so it never
    /// overwrites.
    /// </summary>
    public static void CopyFile(string source, string destination, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("source = " + source + " destination = " + destination);
            if (!File.Exists(source))
                return;
            if (File.Exists(destination))
                return;
            File.Copy(source, destination);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke($"source = {source} destination = {destination} exception = {ex.Message}");
        }
    }

    public static void DeleteFile(string path, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("path = " + path);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("path = " + path + " exception = " + ex.Message);
        }
    }

    public static void CreateDirectory(string path, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("path = " + path);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("path = " + path + " exception = " + ex.Message);
        }
    }

    /// <summary>
    /// Each nested call catches its own errors, so a failing subdirectory or file is logged and the
    /// remaining entries are still copied.
    /// </summary>
    public static void CopyDirectory(string source, string destination, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("source = " + source + " destination = " + destination);
            if (!Directory.Exists(source))
                return;
            if (!Directory.Exists(destination))
                Directory.CreateDirectory(destination);
            foreach (string subdirectory in Directory.GetDirectories(source))
                CopyDirectory(subdirectory, Path.Combine(destination, Path.GetRelativePath(source, subdirectory)), logger);
            foreach (string file in Directory.GetFiles(source))
                CopyFile(file, Path.Combine(destination, Path.GetFileName(file)), logger);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke($"source = {source} destination = {destination} exception = {ex.Message}");
        }
    }

    public static void DeleteDirectory(string path, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("path = " + path);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("path = " + path + " exception = " + ex.Message);
        }
    }

    /// <summary>
    /// A blank path means the "Logs" folder under the current working directory; only files
    /// directly in it are deleted, and subfolders are kept.
    /// </summary>
    public static void RemoveLogs(string path, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("path = " + path);
            if (String.IsNullOrWhiteSpace(path))
                path = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
            if (!Directory.Exists(path))
                return;
            foreach (string file in Directory.GetFiles(path))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("path = " + path + " exception = " + ex.Message);
        }
    }

    /// <summary>
    /// A blank path means the current working directory; only files matching "*.support.zip"
    /// directly in that folder are removed.
    /// </summary>
    public static void RemoveSupportBundles(string path, ILogger logger)
    {
        try
        {
            logger?.Debug()?.Invoke("path = " + path);
            if (String.IsNullOrWhiteSpace(path))
                path = Directory.GetCurrentDirectory();
            if (!Directory.Exists(path))
                return;
            const string pattern = "*.support.zip";
            foreach (string file in Directory.GetFiles(path, pattern))
                FileSystemExtensions.DeleteFile(file, logger);
        }
        catch (Exception ex)
        {
            logger.Error()?.Invoke("path = " + path + " exception = " + ex.Message);
        }
    }
}
