/*
 * Pairs a cart id string with a coupler side; a default instance has a null id and Front.
 */
namespace DalmeRia
{
    public struct BCSCartPendingLinkData
    {
        public string CartId;
        public BCSCartCouplerSide Side;
    }
}
