/*
 * Declares a detailed session report type, which holds no members.
 */
namespace CentralizedAPI.Reports
{
    public class DetailedSession
    {
    }
}
