/*
 * Lists index kinds, Primary and Unique among them; BTree is the default.
 */
namespace MelmeVel.Core.Enums;

public enum IndexType
{
    BTree,
    Hash,
    FullText,
    Spatial,
    Primary,
    Unique
}
