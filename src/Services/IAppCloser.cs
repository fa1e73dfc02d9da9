/*
 * Lets shared code ask the host platform to close the application.
 */
namespace PrivoLor.Services
{
    public interface IAppCloser
    {
        void CloseApp();
    }
}
