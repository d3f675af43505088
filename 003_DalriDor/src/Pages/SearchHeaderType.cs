/*
 * Search result header kinds, numbered implicitly from 0 (Movies) to 6 (Clips).
 */
namespace DalriDor.Pages
{
    public enum SearchHeaderType
    {
        Movies,
        Episodes,
        Shows,
        Artists,
        Albums,
        Tracks,
        Clips
    }
}
