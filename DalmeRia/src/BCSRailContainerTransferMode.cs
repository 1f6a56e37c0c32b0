/*
 * Container transfer mode; None is zero, and Unload and Load are the active choices.
 */
namespace DalmeRia
{
    public enum BCSRailContainerTransferMode
    {
        None,
        Unload,
        Load
    }
}
