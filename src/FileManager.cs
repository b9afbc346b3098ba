/*
 * Deletes files and directory trees and reports errors only through Logger, so none of these
 * methods throws to its caller. DeleteDirectory gathers every file in the tree with GetAllFiles,
 * deletes each with DeleteFile, then removes the folders that remain with
 * RecursivelyDeleteDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CustomActionEldalin
{
    static class FileManager
    {
        /// <summary>
        /// Does nothing when the path is missing; a non-empty caller prefixes the logged error,
        /// e.g. "UnpackDatabase:FileManager.DeleteDirectory[EXCEPTION]: ...".
        /// </summary>
        internal static void DeleteDirectory(string path, string caller = "")
        {
            try
            {
                if (Directory.Exists(path))
                {
                    GetAllFiles(new DirectoryInfo(path)).ForEach(DeleteFile);
                    RecursivelyDeleteDirectory(path);
                }
            }
            catch (Exception e)
            {
                if (caller == "")
                    Logger.Log(string.Format("FileManager.DeleteDirectory[EXCEPTION]: {0}", e.Message));
                else
                    Logger.Log(string.Format("{0}:FileManager.DeleteDirectory[EXCEPTION]: {1}", caller, e.Message));
            }
        }

        /// <summary>
        /// Collects full file paths depth first. An error while listing a folder is logged, and
        /// that folder yields only what it gathered before the error; its siblings are still
        /// searched because each nested call catches its own errors.
        /// </summary>
        internal static List<string> GetAllFiles(DirectoryInfo dir)
        {
            List<string> files = new List<string>();

            try
            {
                // Get all files in this directory.
                foreach (var file in dir.GetFiles())
                    files.Add(file.FullName);

                // Repeat for all directories.
                foreach (var directory in dir.GetDirectories())
                    files.AddRange(GetAllFiles(directory));
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }

            return files;
        }

        internal static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);

                // File.Delete does not throw for a missing file, so this second check reports a
                // file that is still present after the call.
                if (File.Exists(path))
                    throw new Exception(string.Format("File {0} exists despite successful deletion.", path));
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("FileManager.DeleteFile[EXCEPTION]: {0}", e.Message));
            }
        }

        internal static void RecursivelyDeleteDirectory(string path)
        {
            try
            {
                // Recursively deletes the entire subtree.
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("FileManager.RecursivelyDeleteDirectory[EXCEPTION]: {0}", e.Message));
            }
        }
    }
}
