/*
 * Short-backed message kinds, a request or its answer, numbered from 1.
 */
namespace Common.Client
{
    public enum SharerInfoMessageType : short
    {
        Request = 1,
        Answer = 2
    }
}
