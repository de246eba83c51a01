/*
 * Contract for something that can be closed through a single Close method.
 */
namespace Manager.UI
{
    public interface IClosable
    {
        void Close();
    }
}
