// Stand-in for the cloud client library's IStatusEvent (the library is not in this repository): an
// incident or maintenance notice to show the user.
namespace JalvorixTeamsUtil.Extensions
{
    public interface IStatusEvent
    {
    }
}
