/*
 * Registers four Realm object types (Category, Language, MediaItem and RealmImages) with Realm's
 * default schema.
 */
using Realms;
using Realms.Schema;
using Bradano.Meps.Mediator.Data;

internal class RealmModuleInitializer
{
    [Preserve]
    public static void Initialize()
    {
        RealmSchema.AddDefaultTypes(new []
        {
            typeof(Category),
            typeof(Language),
            typeof(MediaItem),
            typeof(RealmImages)
        });
    }
}
