// Stand-in for the framework's linker: what an owner of linked data is told.
namespace Linker
{
    public interface ILinkerOwner
    {
        void NotificationLinkedDataHasChanged(object objectId, object newValue);
    }
}
