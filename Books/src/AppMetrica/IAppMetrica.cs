/*
 * Analytics contract: Ini takes a key, and events may carry a user ID.
 */
namespace Books.AppMetrica
{
    public interface IAppMetrica
    {
        void Ini(string key);
        void ReportEvent(string message, string userID);
        void ReportEvent(string message);
        void SetUserProfileID(string userID);
    }
}
