/*
 * Contract mapping a Windows key code to its Unicode text.
 */
using Common.Client.Helpers;

namespace Common.Client.Interfaces
{
    public interface IKeyMapping
    {
        string KeyCodeToUnicode(WindowsKeys key);
    }
}
