/*
 * Five explicitly numbered states, from InArray at 0 through Value at 4.
 */
namespace LitJson
{
    internal enum Condition
    {
        InArray = 0,
        InObject = 1,
        NotAProperty = 2,
        Property = 3,
        Value = 4
    }
}
