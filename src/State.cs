using System.Runtime.Serialization;

namespace LongerLauncher_velbetro
{
    // Local record of which files are installed. Shape mirrors the server manifest's
    // own file fields rather than inventing a second format, minus gz.
    [DataContract]
    public class LocalIndex
    {
        [DataMember(Name = "version")] public string Version;
        /// <summary>
        /// Files is null when the JSON has no "files" key.
        /// </summary>
        [DataMember(Name = "files")] public LocalFile[] Files;
    }

    [DataContract]
    public class LocalFile
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        /// <summary>
        /// The JSON key is "mtime", but the value is stored as ticks.
        /// </summary>
        [DataMember(Name = "mtime")] public long MTimeTicks;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
