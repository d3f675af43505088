/*
 * States of the search info display, numbered implicitly from 0 to 3.
 */
namespace DalriDor.Pages
{
    public enum SearchInfoState
    {
        EnterSearchText,
        NoItemsFound,
        HaveItems,
        Searching
    }
}
