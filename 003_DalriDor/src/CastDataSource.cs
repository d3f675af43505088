/*
 * Plain data holder for one cast entry: identifier, name and role.
 */
namespace DalriDor
{
    public class CastDataSource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Role { get; set; }
    }
}
