/*
 * Contract exposing the platform's name as a read-only string.
 */
namespace Books
{
    public interface IPlatformInfo
    {
        string Name { get; }
    }
}
