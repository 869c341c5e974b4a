namespace Common.Client.Models
{
    public class CustomizationInfo
    {
        public const int DefaultPasswordLength = 4;
    }
}
