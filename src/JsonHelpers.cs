/*
 * Reads typed values from a JsonObject by key, converting leniently and returning the caller's
 * fallback when the key is missing or the value can't be converted. GetString hands the node to
 * NodeToString, which accepts strings, numbers and booleans and serializes anything else as JSON
 * text. GetInt and GetBool also accept numbers or booleans written as strings.
 */
using System.Text.Json.Nodes;

namespace LorraVex.Player.Core;

public static class JsonHelpers
{
    public static string GetString(this JsonObject node, string key, string fallback = "")
    {
        if (!node.TryGetPropertyValue(key, out var value))
        {
            return fallback;
        }

        // A key that is present but holds JSON null reaches NodeToString as null, which returns
        // the fallback.
        return NodeToString(value, fallback);
    }

    public static int GetInt(this JsonObject node, string key, int fallback = 0)
    {
        if (!node.TryGetPropertyValue(key, out var value) || value is null)
        {
            return fallback;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<int>(out var intValue))
            {
                return intValue;
            }

            if (jsonValue.TryGetValue<double>(out var doubleValue))
            {
                // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 gives 2
                // and 3.5 gives 4; a double outside int range throws OverflowException rather than
                // returning the fallback.
                return Convert.ToInt32(doubleValue);
            }

            // Numeric text such as "42" is parsed, but "4.2" fails int.TryParse and falls through
            // to the fallback.
            if (jsonValue.TryGetValue<string>(out var text) && int.TryParse(text, out var parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    public static bool GetBool(this JsonObject node, string key, bool fallback = false)
    {
        if (!node.TryGetPropertyValue(key, out var value) || value is null)
        {
            return fallback;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<bool>(out var boolValue))
            {
                return boolValue;
            }

            // bool.TryParse ignores case, so "True" and "false" work, while "1" or "yes" give the
            // fallback.
            if (jsonValue.TryGetValue<string>(out var text) && bool.TryParse(text, out var parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    private static string NodeToString(JsonNode? value, string fallback)
    {
        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<string>(out var text))
            {
                return text;
            }

            if (jsonValue.TryGetValue<int>(out var integer))
            {
                return integer.ToString();
            }

            // Integers too large for int are caught here before they reach the double branch.
            if (jsonValue.TryGetValue<long>(out var longInt))
            {
                return longInt.ToString();
            }

            if (jsonValue.TryGetValue<double>(out var number))
            {
                return number.ToString();
            }

            if (jsonValue.TryGetValue<bool>(out var boolean))
            {
                return boolean.ToString();
            }
        }

        // Arrays and objects come back as their JSON text; a null node returns the fallback.
        return value?.ToJsonString() ?? fallback;
    }
}
