// Stand-in for the maker's Velvodex.Core.HealthMonitor.Utilities package, which is not served here:
// reads a probe's configuration, whose values are strings (from a configuration file) or already typed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FluentResults;

namespace Velvodex.Core.HealthMonitor.Utilities
{
    public static class ConfigurationExtensions
    {
        private delegate bool Parser<T>(string text, out T value);

        public static Result AreKeysPresent(this IReadOnlyDictionary<string, object> configuration, IEnumerable<string> keys)
        {
            var missingKeys = keys.Where(key => !configuration.ContainsKey(key)).ToList();
            return missingKeys.Count == 0
                ? Result.Ok()
                : Result.Fail($"missing configuration keys: {string.Join(", ", missingKeys)}");
        }

        public static Result<Uri> GetUriValue(this IReadOnlyDictionary<string, object> configuration, string key)
        {
            return configuration.ContainsKey(key)
                ? GetValue<Uri>(configuration, key, null, (string text, out Uri uri) => Uri.TryCreate(text, UriKind.Absolute, out uri))
                : Result.Fail<Uri>($"missing configuration key: {key}");
        }

        public static Result<int> GetIntegerValue(this IReadOnlyDictionary<string, object> configuration, string key, int defaultValue)
            => GetValue(configuration, key, defaultValue, int.TryParse);

        public static Result<bool> GetBooleanValue(this IReadOnlyDictionary<string, object> configuration, string key, bool defaultValue)
            => GetValue(configuration, key, defaultValue, bool.TryParse);

        public static Result<TEnum> GetEnumValue<TEnum>(this IReadOnlyDictionary<string, object> configuration, string key, TEnum defaultValue)
            where TEnum : struct, Enum
            => GetValue(configuration, key, defaultValue, (string text, out TEnum value) => Enum.TryParse(text, true, out value));

        private static Result<T> GetValue<T>(IReadOnlyDictionary<string, object> configuration, string key, T defaultValue, Parser<T> parse)
        {
            if (!configuration.TryGetValue(key, out var value))
            {
                return Result.Ok(defaultValue);
            }

            if (value is T typedValue)
            {
                return Result.Ok(typedValue);
            }

            return parse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsedValue)
                ? Result.Ok(parsedValue)
                : Result.Fail<T>($"configuration key {key}: '{value}' is no {typeof(T).Name}");
        }
    }
}
