// Stands in for the Dorrorel platform library (Dorrorel_Core), the maker's, which can't be had here:
// only the members that the Tascam driver calls.
using System.Text;

namespace Dorrorel_Core.Functions;

public class ThreadSafeStringBuilder
{
    private readonly StringBuilder _builder = new StringBuilder();

    public int Length { get { lock (_builder) return _builder.Length; } }
    public void Append(string value) { lock (_builder) _builder.Append(value); }
    public void Remove(int start, int length) { lock (_builder) _builder.Remove(start, length); }
    public void Clear() { lock (_builder) _builder.Clear(); }
    public override string ToString() { lock (_builder) return _builder.ToString(); }
}

public static class TextFunctions
{
    // Printable ASCII as it is, any other byte as its hex value, e.g. "!7PLY<0D>".
    public static string ByteArrayToMixAscii(byte[] bytes) =>
        string.Concat(bytes.Select(b => b is >= 0x20 and < 0x7F ? ((char)b).ToString() : $"<{b:X2}>"));

    public static string ExtractDigits(this string text) => new string(text.Where(char.IsAsciiDigit).ToArray());
}
