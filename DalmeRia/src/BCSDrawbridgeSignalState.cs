/*
 * Drawbridge signal state, either Lowered or Raised; Lowered is the zero default.
 */
namespace DalmeRia
{
    public enum BCSDrawbridgeSignalState
    {
        Lowered,
        Raised
    }
}
