/*
 * Four cart kinds, Powered, Cargo, Utility and Passenger, with Powered as the zero default.
 */
namespace DalmeRia
{
    public enum BCSCartType
    {
        Powered,
        Cargo,
        Utility,
        Passenger
    }
}
