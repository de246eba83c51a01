// Stand-in for the maker's licence server, which checks a stored licence key. It cannot be had
// here, so it refuses every key: only the trial can run the product. Compiled into Model.dll.
namespace LicenceServer
{
    public static class LicenceServerClient
    {
        /// <returns>Whether the server accepts the key for this machine: never, here.</returns>
        public static bool Validate(string keyCode, string machineName)
        {
            return false;
        }
    }
}
