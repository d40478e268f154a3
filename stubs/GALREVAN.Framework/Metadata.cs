// Stand-in for GALREVAN.Framework's entity metadata (the maker's framework, not served): a key/value list kept on entities.
namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetadataValue
    {
        public string Key { get; set; } = "";

        public string? Value { get; set; }
    }
}

namespace GALREVAN.Framework.Entities
{
    using GALREVAN.Framework.Entities.Metadata;

    public interface IMetadataContentEntity
    {
        List<MetadataValue>? MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Extensions
{
    public static class MetadataContentExtensions
    {
        public static void SetMetadataValue(this IMetadataContentEntity entity, string key, string? value)
        {
            entity.MetadataContentObjs ??= new();
            entity.MetadataContentObjs.RemoveAll(x => x.Key == key);
            entity.MetadataContentObjs.Add(new() { Key = key, Value = value });
        }

        public static string? GetMetadataValue(this IMetadataContentEntity entity, string key)
        {
            return entity.MetadataContentObjs?.FirstOrDefault(x => x.Key == key)?.Value;
        }
    }
}
