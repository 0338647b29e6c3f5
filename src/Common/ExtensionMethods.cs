/*
 * Small extension methods the library leans on: ForEach over sequences, Join of strings, a Stream
 * read to text and text turned into a Stream, a string as Uri, With to act on a value and pass it
 * on, Ignore to discard one, and a Type's friendly name with its generic arguments.
 */
using System.Text;

namespace Lantenix.Common.ExtensionMethods;

public static class CommonExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }

    public static string Join(this IEnumerable<string> source, string separator) =>
        string.Join(separator, source);

    public static string ReadString(this Stream stream)
    {
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static Stream ToStream(this string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    public static Uri ToUri(this string text) => new(text);

    public static T With<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }

    public static void Ignore<T>(this T _)
    {
    }

    /// <summary>
    /// Page&lt;Item&gt; gives "Page_Item" and Dictionary&lt;string, Item&gt; "Dictionary_String_Item", so
    /// closed generics of one type get different names that stay valid as schema ids.
    /// </summary>
    public static string GetFriendlyName(this Type type) =>
        type.IsGenericType
            ? type.Name[..type.Name.IndexOf('`')] + "_" +
              type.GetGenericArguments().Select(argument => argument.GetFriendlyName()).Join("_")
            : type.Name;
}
