/*
 * Converts strings to TargetType objects and back for inputs that CanProcess accepts.
 */
using System;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IStringTransformer
    {
        bool CanProcess(string input);

        object Convert(string input);

        string Revert(object value);

        Type TargetType { get; }
    }
}
