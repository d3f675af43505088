/*
 * Device categories; PC is first, so it is the default value.
 */
namespace BraviNor
{
    public enum DeviceClass
    {
        PC,
        Mobile,
        Tablet,
        STB,
        TV,
        Cloud
    }
}
