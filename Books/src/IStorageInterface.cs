/*
 * Contract reporting the device's free storage space as a double.
 */
namespace Books
{
    public interface IStorageInterface
    {
        double GetFreeSpace();
    }
}
