namespace Common.Client
{
    public enum WindowsKeys
    {
    }
}
