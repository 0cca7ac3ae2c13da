// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary). There is no COM here:
// special folders come from Environment.GetFolderPath, and Save writes the shortcut's fields as a
// plain text file at its path instead of the binary .lnk format.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; } = new WshSpecialFolders();

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string path;

            public WshShortcut(string path)
            {
                this.path = path;
            }

            public string Description { get; set; } = "";
            public string TargetPath { get; set; } = "";
            public string Arguments { get; set; } = "";
            public string WorkingDirectory { get; set; } = "";
            public string IconLocation { get; set; } = "";

            public void Save()
            {
                File.WriteAllText(path, "[Shortcut]\n" +
                    $"TargetPath={TargetPath}\nArguments={Arguments}\nWorkingDirectory={WorkingDirectory}\n" +
                    $"IconLocation={IconLocation}\nDescription={Description}\n");
            }
        }
    }

    public class WshSpecialFolders
    {
        /// <summary>
        /// The folder for a special-folder name such as "Desktop"; "" for a name it does not know.
        /// </summary>
        public object Item(ref object index)
        {
            return Enum.TryParse($"{index}", true, out Environment.SpecialFolder folder) ? Environment.GetFolderPath(folder) : "";
        }
    }
}
