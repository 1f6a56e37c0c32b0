/*
 * Delegates that turn an input into a value, in untyped and typed forms.
 */
namespace LitJson
{
    internal delegate object ImporterFunc(object input);
    internal delegate TValue ImporterFunc<TJson, TValue>(TJson input);
}
