/*
 * Ten panel identifiers numbered zero to nine, one per name.
 */
namespace OdinsEye {
  internal enum Tab {
    Player = 0,
    Skills = 1,
    Buffs = 2,
    Spawn = 3,
    World = 4,
    Teleport = 5,
    Creatures = 6,
    Admin = 7,
    Inspect = 8,
    Custom = 9
  }
}
