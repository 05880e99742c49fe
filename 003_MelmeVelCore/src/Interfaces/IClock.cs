/*
 * Supplies current UTC and local time behind an interface, so an implementation can be swapped for
 * a fixed one.
 */
namespace MelmeVel.Core.Interfaces;

public interface IClock
{
    DateTime UtcNow { get; }
    DateTime Now { get; }
}
