/*
 * Accepts strings that start with "YAQR" and passes them through unchanged: Convert returns the
 * input, and Revert returns a string value or throws ArgumentException for any other type.
 */
using System;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.Services;

public class CpqrTransformer : IStringTransformer
{
    public bool CanProcess(string input) => input.StartsWith("YAQR");

    public object Convert(string input) => input;

    public string Revert(object value)
    {
        if (value is not string)
        {
            throw new ArgumentException($"Cannot convert {value.GetType().Name} to a string");
        }

        return value.ToString()!;
    }

    public Type TargetType => typeof(string);
}
