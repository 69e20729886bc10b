/*
 * Writes text whole by first writing a sibling ".new" file and then moving it over the target. It
 * creates the directory as needed. It returns false on I/O or access errors instead of throwing.
 */
namespace CalneTo.App.Services;

using System;
using System.IO;

/// Little files the profile writes for itself — fail-soft on I/O, as the rule asks.
public static class Files {
    public static bool WriteWhole(string path, string text) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".new";
            File.WriteAllText(temp, text);
            // The overwrite-move means readers see either the previous whole file or the new one,
            // not a half-written one.
            File.Move(temp, path, overwrite: true);
            return true;
        } catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) {
            return false;
        }
    }
}
