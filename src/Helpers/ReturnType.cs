/*
 * Names three result kinds: none, an observable collection or a string.
 */
namespace DrateZa.Helpers
{
    public enum ReturnType
    {
        Void,
        ObservableCollection,
        String
    }
}
