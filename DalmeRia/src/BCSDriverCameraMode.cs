/*
 * Driver camera choices; Off is zero and is therefore the default value.
 */
namespace DalmeRia
{
    public enum BCSDriverCameraMode
    {
        Off,
        FirstPerson,
        ShoulderRight,
        ShoulderLeft,
        CloseFollow
    }
}
