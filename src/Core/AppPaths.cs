/*
 * Works out where the drawing-modify database and the settings live, under the user's roaming
 * application data folder and documents folder. CandidateDbPaths builds an ordered, de-duplicated
 * list: the configured path first, then the documents copy, then the app-data fallback. ResolveDb
 * returns the first of these that exists on disk, or the fallback when none does. ConfigIniBeside
 * and EnsureDataDir swallow I/O errors and return empty or do nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolidWorksModifyRecord.Core
{
    public static class AppPaths
    {
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolidWorks",
                    "ModifyRecord");
            }
        }

        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.ini"); } }
        public static string FallbackDb { get { return Path.Combine(DataDir, "drawing_modify.db"); } }

        public static string DocumentDb
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "SolidWorks",
                    "ModifyRecord",
                    "drawing_modify.db");
            }
        }

        /// <summary>
        /// Order matters: a configured path wins over the documents copy, which wins over the
        /// fallback. Blank input and paths that GetFullPath rejects are dropped silently.
        /// Duplicates are checked after normalisation with a case-sensitive Contains, so two
        /// spellings of one file that differ only in case both stay.
        /// </summary>
        public static List<string> CandidateDbPaths(string configuredPath)
        {
            List<string> all = new List<string>();
            Action<string> add = delegate(string p)
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                // Surrounding quotes and spaces are stripped, so a value pasted with quotes still
                // resolves.
                try { p = Path.GetFullPath(p.Trim().Trim('"')); }
                catch { return; }
                if (!all.Contains(p)) all.Add(p);
            };
            add(configuredPath);
            add(DocumentDb);
            add(FallbackDb);
            return all;
        }

        /// <summary>
        /// existed tells the caller whether the returned path is a real file. When it is false, the
        /// caller gets FallbackDb, which may not exist yet; EnsureDataDir only creates its folder.
        /// </summary>
        public static string ResolveDb(string configuredPath, out bool existed)
        {
            foreach (string cand in CandidateDbPaths(configuredPath))
            {
                if (File.Exists(cand))
                {
                    existed = true;
                    return cand;
                }
            }
            existed = false;
            return FallbackDb;
        }

        public static string ConfigIniBeside(string dbPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(dbPath);
                if (string.IsNullOrEmpty(dir)) return string.Empty;
                string p = Path.Combine(dir, "config.ini");
                return File.Exists(p) ? p : string.Empty;
            }
            catch { return string.Empty; }
        }

        public static void EnsureDataDir()
        {
            try
            {
                if (!Directory.Exists(DataDir)) Directory.CreateDirectory(DataDir);
            }
            catch
            {
            }
        }
    }
}
