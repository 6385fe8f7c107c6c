/*
 * Stores each saved object as a MessagePack file in the app data directory, named by its type's
 * short name, so each type has one slot that every Save overwrites and Get reads back. The [Key]
 * numbers fix each member's position in the serialized data, so renaming a member keeps old files
 * readable while renumbering it does not.
 */
using System.IO;
using MessagePack;

namespace SoundManager;

[MessagePackObject]
public class MacFolderAccessState
{
    [Key(0)]
    public Dictionary<string, string> BookmarksByFolderPath { get; set; } = [];
}

[MessagePackObject]
public class UserState
{
    [Key(0)]
    public string? CurrentUserEamil { get; set; }
    [Key(1)]
    public string? Token { get; set; }
    [Key(2)]
    public DateTime TokenTime { get; set; }
    [Key(3)]
    public bool IsVip { get; set; }
    [Key(4)]
    public DateTime? VipStartTime { get; set; }
    [Key(5)]
    public DateTime? VipExpirationTime { get; set; }
    [Key(6)]
    public bool VipBadgeEnabled { get; set; } = true;
    [Key(7)]
    public bool IsVipPaused { get; set; }
}

public static class FileSaveSystem
{
    public static void Save<T>(T saveObject)
    {
        //文件路径
        string filePath = Path.Combine(FileSystem.AppDataDirectory, typeof(T).Name);

        //存储数据为二进制
        byte[] bytes = MessagePackSerializer.Serialize(saveObject);
        File.WriteAllBytes(filePath, bytes);
    }

    public static T? Get<T>() where T : class
    {
        string filePath = Path.Combine(FileSystem.AppDataDirectory, typeof(T).Name);

        if (!File.Exists(filePath))
        {
            return default;
        }
        try
        {
            return MessagePackSerializer.Deserialize<T>(File.ReadAllBytes(filePath));
        }
        catch (Exception)
        {
            // A missing file and an undecodable file both give null, so callers cannot tell them
            // apart and fall back the same way.
            return default;
        }
    }
}
