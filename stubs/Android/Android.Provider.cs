// Stand-in for Android.Provider (Mono.Android): the openable-document column names.
namespace Android.Provider
{
    public interface IOpenableColumns
    {
        const string DisplayName = "_display_name";
        const string Size = "_size";
    }
}
