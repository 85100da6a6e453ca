/*
 * Data contracts for the server status and notice JSON, keyed by each DataMember Name.
 * ServerStatus carries MessageEn alongside Message.
 */
using System.Runtime.Serialization;

namespace LongerLauncher_velbetro
{
    [DataContract]
    public class ServerStatus
    {
        [DataMember(Name = "maintenance")] public bool Maintenance;
        [DataMember(Name = "message")] public string Message;
        [DataMember(Name = "messageEn")] public string MessageEn;
    }

    [DataContract]
    public class Notice
    {
        /// <summary>
        /// Int, the same type NoticePage takes for its id.
        /// </summary>
        [DataMember(Name = "id")] public int Id;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "isPinned")] public bool IsPinned;
        [DataMember(Name = "createdAt")] public string CreatedAt;   // ISO string straight from the API
    }
}
