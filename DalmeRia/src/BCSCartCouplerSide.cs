/*
 * Two values naming which coupler end of a cart is meant: Front or Back.
 */
namespace DalmeRia
{
    public enum BCSCartCouplerSide
    {
        Front,
        Back
    }
}
