/*
 * Byte-backed stream kinds, standard input, standard output or error output, numbered from 0.
 */
namespace Common.Client
{
    public enum TextType : byte
    {
        StandardInput,
        StandardOutput,
        ErrorOutput
    }
}
