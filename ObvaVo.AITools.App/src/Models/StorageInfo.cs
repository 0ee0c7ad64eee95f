/*
 * An immutable, sealed value that pairs a storage name with a folder.
 */
namespace ObvaVo.AITools.App.Models
{
    public sealed record StorageInfo(string Name, string Folder);
}
