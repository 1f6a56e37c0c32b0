/*
 * Delegates that write a value to a JsonWriter, in untyped and generic forms.
 */
namespace LitJson
{
    internal delegate void ExporterFunc(object obj, JsonWriter writer);
    internal delegate void ExporterFunc<T>(T obj, JsonWriter writer);
}
