/*
 * Signal door state, Closed or Open; Closed is the zero default.
 */
namespace DalmeRia
{
    public enum BCSSignalDoorState
    {
        Closed,
        Open
    }
}
