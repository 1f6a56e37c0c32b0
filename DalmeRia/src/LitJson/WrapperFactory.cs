/*
 * Parameterless delegate that produces an IJsonWrapper when invoked by its caller.
 */
namespace LitJson
{
    internal delegate IJsonWrapper WrapperFactory();
}
