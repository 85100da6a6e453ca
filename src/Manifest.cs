/*
 * Data contracts for the patch manifest JSON. Each DataMember Name is the exact JSON key, so
 * renaming a C# field is harmless but changing a Name breaks reading. LocalFile in the local index
 * repeats the path, size and sha256 fields of ManifestFile.
 */
using System.Runtime.Serialization;

namespace LongerLauncher_velbetro
{
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "files")] public ManifestFile[] Files;
        [DataMember(Name = "launcher")] public ManifestLauncher Launcher;
        [DataMember(Name = "banner")] public string Banner;
    }

    [DataContract]
    public class ManifestFile
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
        /// <summary>
        /// Like Size, this is a long, and LocalFile has no matching field for it.
        /// </summary>
        [DataMember(Name = "gz")] public long Gz;
    }

    [DataContract]
    public class ManifestLauncher
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
