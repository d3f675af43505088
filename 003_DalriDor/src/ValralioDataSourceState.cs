/*
 * Data source update states, numbered implicitly from 0 (None) to 3 (Error).
 */
namespace DalriDor
{
    public enum ValralioDataSourceState
    {
        None,
        Updating,
        Updated,
        Error
    }
}
