/*
 * Contract for platform queries: registry-style read, write and delete with object-typed values,
 * an OS version name that takes a log callback, main screen size, monitor count and machine name.
 */
using System;

namespace Common.Client.Interfaces
{
    public interface ISystemInfoHelper
    {
        object RegRead(string keyName, string valueName, object defaultValue);
        void RegWrite(string keyName, string valueName, object value, object valueKind);
        void RegDelete(object key, string keyPath, string valueName);
        string GetOsVersionName(Action<string> log);
        int GetMainScreenWidth();
        int GetMainScreenHeight();
        int GetNumberOfMonitors();
        string GetMachineName();
    }
}
