// Replacement for the maker's DORVETRO.Inf library: parses INF files and maps published INFs
// (%windir%\INF\oemNN.inf) to their driver-store originals. On Linux the Windows and System
// folders are "", so both INF and DriverStore\FileRepository are relative to the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORVETRO.Inf
{
    public class Entry
    {
        /// <summary>
        /// The text left of '=', case kept; null for a line without '='.
        /// </summary>
        public string? Key { get; set; }
        public string Value { get; set; } = "";
        public List<string> Values { get; set; } = new List<string>();
    }

    public class Section
    {
        /// <summary>
        /// Lower-cased, as INF section names are case-insensitive.
        /// </summary>
        public string Name { get; set; } = "";
        public List<Entry> Entries { get; } = new List<Entry>();
    }

    public class Inf
    {
        public List<Section> Sections { get; } = new List<Section>();
        public string? PublishedName { get; set; }
        public string? OriginalName { get; set; }

        /// <summary>
        /// The INF under System\DriverStore\FileRepository\&lt;folder&gt; whose bytes equal the
        /// published file, or null.
        /// </summary>
        public static string? GetDriverStoreName(string publishedPath)
        {
            string repository = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "DriverStore", "FileRepository");
            return FindSameContent(publishedPath, repository, SearchOption.AllDirectories);
        }

        internal static string? FindSameContent(string path, string folder, SearchOption searchOption)
        {
            if (!File.Exists(path) || !Directory.Exists(folder))
            {
                return null;
            }
            byte[] content = File.ReadAllBytes(path);
            return Directory.EnumerateFiles(folder, "*.inf", searchOption)
                .FirstOrDefault(file => File.ReadAllBytes(file).AsSpan().SequenceEqual(content));
        }
    }

    public class Parser
    {
        [Flags]
        public enum FileLocation
        {
            /// <summary>The path is a published INF in the Windows INF folder.</summary>
            Windows_Inf = 1,
            /// <summary>The path is an original INF in the driver store.</summary>
            Driver_Store = 2,
        }

        private readonly string path;
        private readonly FileLocation location;

        public Parser(string path, FileLocation location)
        {
            this.path = path;
            this.location = location;
        }

        /// <summary>
        /// For Windows_Inf, a published INF with no driver-store original throws
        /// KeyNotFoundException.
        /// </summary>
        public Inf Parse()
        {
            var inf = new Inf();
            if (location.HasFlag(FileLocation.Windows_Inf))
            {
                inf.PublishedName = path;
                inf.OriginalName = Inf.GetDriverStoreName(path) ?? throw new KeyNotFoundException($"No driver-store original for {path}");
            }
            else
            {
                inf.OriginalName = path;
                string infFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                inf.PublishedName = Inf.FindSameContent(path, infFolder, SearchOption.TopDirectoryOnly);
            }

            Section? section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = CutComment(raw).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Section { Name = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant() };
                    inf.Sections.Add(section);
                    continue;
                }
                if (section == null)
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                string value = equals >= 0 ? line.Substring(equals + 1).Trim() : line;
                section.Entries.Add(new Entry
                {
                    Key = equals >= 0 ? line.Substring(0, equals).Trim() : null,
                    Value = value,
                    Values = value.Length == 0 ? new List<string>() : value.Split(',').Select(field => field.Trim().Replace("\"", "")).ToList(),
                });
            }
            return inf;
        }

        /// <summary>
        /// Cuts the line at the first ';' that is not inside double quotes.
        /// </summary>
        private static string CutComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == ';' && !quoted)
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }
    }
}
