/*
 * Tag-creation window actions numbered from 0: create, success, failure, add contact.
 */
namespace LorraRex.ViewModel
{
    public enum CreateTagWindowActionType
    {
        CreateTag = 0,
        CreateTagSuccess,
        CreateTagFail,
        AddTagContact,
    }
}
