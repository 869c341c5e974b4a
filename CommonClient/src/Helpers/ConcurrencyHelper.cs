using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Common.Client.Helpers
{
    public static class ConcurrencyHelper
    {
        /// <summary>
        /// Executes the given action while no other process works on the given file.
        /// The lock is a named mutex, so the file and its folder need not exist.
        /// </summary>
        public static void ExecuteWithFileLocked(string filePath, Action action)
        {
            var mutexName = @"Global\" + SecretHelper.ComputeSha256Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath)));

            using (var mutex = new Mutex(false, mutexName))
            {
                var hasLock = false;
                try
                {
                    try
                    {
                        hasLock = mutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous owner ended without releasing it: the lock is ours now
                        hasLock = true;
                    }

                    action();
                }
                finally
                {
                    if (hasLock)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
