/*
 * Stands in for Apple's Foundation framework (the Foundation namespace of the macOS bindings):
 * objects with distinct handles, data buffers, strings, numbers, URLs, dictionaries, the
 * autorelease pool and a notification centre that really delivers. Memory is managed, so
 * disposing releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        private static long lastHandle;

        /// <summary>
        /// Handles are counted up from 1 across all objects rather than being addresses of native
        /// objects as in the bindings, so they are distinct but point at nothing.
        /// </summary>
        public IntPtr Handle { get; } = new IntPtr(Interlocked.Increment(ref lastHandle));

        public void Dispose()
        {
        }
    }

    public class NSAutoreleasePool : NSObject
    {
    }

    public class NSData : NSObject
    {
        private readonly byte[] bytes;

        private NSData(byte[] buffer)
        {
            // Pinned, so that Bytes stays valid for as long as the object lives.
            bytes = GC.AllocateArray<byte>(buffer.Length, pinned: true);
            Buffer.BlockCopy(buffer, 0, bytes, 0, buffer.Length);
        }

        public static NSData FromArray(byte[] buffer)
        {
            return new NSData(buffer);
        }

        public IntPtr Bytes => Marshal.UnsafeAddrOfPinnedArrayElement(bytes, 0);

        public nuint Length => (nuint)bytes.Length;

        internal byte[] ToArray()
        {
            return (byte[])bytes.Clone();
        }
    }

    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        public static explicit operator NSString(string value)
        {
            return new NSString(value);
        }

        public override string ToString()
        {
            return value;
        }

        public override bool Equals(object obj)
        {
            return obj is NSString other && value == other.value;
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : value.GetHashCode();
        }
    }

    public class NSNumber : NSObject
    {
        public bool BoolValue { get; private set; }

        public static NSNumber FromBoolean(bool value)
        {
            return new NSNumber { BoolValue = value };
        }
    }

    public class NSUrl : NSObject
    {
        private readonly string urlString;

        public NSUrl(string urlString)
        {
            this.urlString = urlString;
        }

        public override string ToString()
        {
            return urlString;
        }
    }

    public class NSDictionary : NSObject
    {
        private readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

        /// <summary>
        /// Strings become NSString, as the bindings convert them.
        /// </summary>
        public static NSDictionary FromObjectsAndKeys(object[] objects, object[] keys)
        {
            var dictionary = new NSDictionary();
            // The loop runs over keys only, so extra objects are dropped and too few throw
            // IndexOutOfRangeException, whereas the bindings throw ArgumentException when the two
            // arrays differ in length.
            for (int i = 0; i < keys.Length; i++)
            {
                dictionary.items[ToObject(keys[i])] = ToObject(objects[i]);
            }
            return dictionary;
        }

        private static NSObject ToObject(object value)
        {
            return value as NSObject ?? new NSString(value.ToString());
        }

        public nuint Count => (nuint)items.Count;

        public NSObject this[NSObject key] => items.TryGetValue(key, out var value) ? value : null;
    }

    public class NSNotification : NSObject
    {
        public NSObject Object { get; internal set; }
    }

    /// <summary>
    /// Posting calls every observer of that name at once, on the posting thread.
    /// </summary>
    public class NSNotificationCenter : NSObject
    {
        private readonly List<(string Name, Action<NSNotification> Notify)> observers = new List<(string Name, Action<NSNotification> Notify)>();

        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            lock (observers)
            {
                observers.Add((aName?.ToString(), notify));
            }
            return new NSObject();
        }

        public void PostNotificationName(string aName, NSObject anObject)
        {
            List<Action<NSNotification>> matching;
            lock (observers)
            {
                matching = observers.Where(o => o.Name == null || o.Name == aName).Select(o => o.Notify).ToList();
            }
            var notification = new NSNotification { Object = anObject };
            foreach (var notify in matching)
            {
                notify(notification);
            }
        }
    }
}
