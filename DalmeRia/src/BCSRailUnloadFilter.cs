/*
 * Unload item categories, None through UniqueItem, valued 0 to 10 in declaration order.
 */
namespace DalmeRia
{
    public enum BCSRailUnloadFilter
    {
        None,
        All,
        Materials,
        Consumables,
        Weapons,
        Armor,
        Misc,
        Equipables,
        NonEquipable,
        Ammo,
        UniqueItem
    }
}
