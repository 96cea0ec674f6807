/*
 * Holds a settable Path string and an ImportedStamp string.
 */
using System.IO;

public sealed class WordWatch
{
    public string Path { get; set; }
    public string ImportedStamp { get; set; }
}
