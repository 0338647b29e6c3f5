/*
 * Utilities the library injects: readable JSON of any value for log messages, and the current time.
 */
using Newtonsoft.Json;

namespace Lantenix.Common.Utilities;

public interface ISerializeToHumanReadable
{
    string Serialize(object value);
}

public interface ITimeProvider
{
    DateTimeOffset Get();
}

public class HumanReadableJsonSerializer : ISerializeToHumanReadable
{
    public string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
}

public class SystemTimeProvider : ITimeProvider
{
    public DateTimeOffset Get() => DateTimeOffset.UtcNow;
}
